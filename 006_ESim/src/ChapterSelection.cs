/*
 * Remembers a chosen chapter in a static field, which outlives the scene. On the next Start it
 * fires the matching PlayMaker event after a short delay, then clears the choice.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Pritatec;
using UnityEngine.Events;

public class ChapterSelection : MonoBehaviour
{
    public static class ChapterManager
    {
        public static int selectedChapter = 0;
    }
    public PlayMakerFSM chapterSelectionFSM;
    [Tooltip("The name of the PlayMaker-Event. Keep the first one empty so that no chapter is loaded at the start.")]
    public string[] chapterLoadingEvents;

    public void SelectChapter(int chapter)
    {
        Debug.Log("SELECTING CHAPTER: " + chapter);
        ChapterManager.selectedChapter = chapter;
    }
    public IEnumerator Start()
    {
        // Waits in real time, so timeScale has no effect. selectedChapter must be a valid index
        // into chapterLoadingEvents.
        yield return new WaitForSecondsRealtime(0.5f);
        chapterSelectionFSM.SendEvent(chapterLoadingEvents[ChapterManager.selectedChapter]);
        Debug.Log("STARTING CHAPTER: " + ChapterManager.selectedChapter);
        ChapterManager.selectedChapter = 0;
    }
}
