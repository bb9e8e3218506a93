// Stand-in for the native file dialogs (SFB, StandaloneFileBrowser): no dialog here; the paths a run or test puts in SelectedPaths are the user's choice, else nothing is chosen.
using System.Collections.Generic;
using UnityEngine;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;
        public ExtensionFilter(string filterName, params string[] filterExtensions) { Name = filterName; Extensions = filterExtensions; }
    }

    public static class StandaloneFileBrowser
    {
        /// <summary>What the user picks in the next dialogs, one entry per dialog (taken in order); empty: the user cancels.</summary>
        public static readonly Queue<string[]> SelectedPaths = new Queue<string[]>();

        static StandaloneFileBrowser() { Engine.Resetting += () => { lock (SelectedPaths) SelectedPaths.Clear(); }; }

        static string[] Next() { lock (SelectedPaths) return SelectedPaths.Count > 0 ? SelectedPaths.Dequeue() : new string[0]; }

        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            var paths = Next();
            return multiselect || paths.Length <= 1 ? paths : new[] { paths[0] };
        }

        /// <summary>The chosen path, or "" when the dialog is cancelled.</summary>
        public static string SaveFilePanel(string title, string directory, string defaultName, ExtensionFilter[] extensions)
        {
            var paths = Next();
            return paths.Length > 0 ? paths[0] : "";
        }
    }
}
