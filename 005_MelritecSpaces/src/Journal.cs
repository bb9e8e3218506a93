/*
 * Plain data holder pairing a journal title with an ordered list of its entry components.
 */
using System.Collections.Generic;
using UnityEngine;
using static Melritec.Spaces.JournalTextField;
using static Melritec.Spaces.JournalImageField;
using Fusion;
using UnityEngine.UI;
using TMPro;

namespace Melritec.Spaces
{
    public class Journal
    {
        public string title;
        public List<JournalEntry> entries = new List<JournalEntry>();
    }
}
