using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One evaluation panel of a quiz station: per answer its text, its number of votes and its
/// background, which shows whether the answer is correct.
/// </summary>
public class AnswerInterface : MonoBehaviour
{
    public List<TextMeshProUGUI> AntwortListe = new List<TextMeshProUGUI>();
    public List<TextMeshProUGUI> AntwortCount = new List<TextMeshProUGUI>();
    public List<Image> backgroundImages = new List<Image>();
}
