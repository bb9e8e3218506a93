using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Melritec.Spaces.Clara.TTS {
  /// <summary>Sequentially plays AudioClips with support for skipping skippable clips while preserving preloaded speech.</summary>
  public class AudioPlaybackQueue : MonoBehaviour {
    /// <summary>
    /// Clips wait here until PlaybackLoop dequeues them; once dequeued, a clip is owned by the
    /// loop, which destroys it after it finishes.
    /// </summary>
    private readonly Queue<QueuedClip> clipQueue = new Queue<QueuedClip>();
    private AudioSource audioSource;
    private bool isPlaying;
    private bool debugMode;

    // Track if the currently playing clip is skippable
    private bool currentClipIsSkippable = false;

    // Track whether playback is paused so the current clip is not treated as finished
    private bool isPaused = false;
    
    // Track current playback coroutine
    private Coroutine playbackCoroutine;

    public event System.Action OnQueueEmpty;
    public event System.Action<AudioClip> OnClipStarted;
    public event System.Action<string> OnSentencePlaybackStarted; // Event fired when sentence audio starts playing
    public event System.Action<string, ClaraFunctionMark[]> OnSentencePlaybackStartedWithMarks; // Event with sentence and function marks
    public event System.Action<AudioClip> OnClipFinished;

    /// <summary>Sets up the audio source (and optional debug logs).</summary>
    public void Initialize(AudioSource source, bool debug = false) {
      audioSource = source;
      debugMode = debug;
    }

    /// <summary>Add an AudioClip to the end of the queue, starting playback if idle.</summary>
    /// <param name="clip">The audio clip to play</param>
    /// <param name="isSkippable">Whether this clip can be skipped/removed by interruptions (default: true)</param>
    public void Enqueue(AudioClip clip, bool isSkippable = true, string sentenceText = null, ClaraFunctionMark[] functionMarks = null) {
      if (clip == null) {
        Log("Received null clip, skipping");
        return;
      }
      Log($"Enqueueing clip: {clip.name} ({clip.length:F2}s), skippable: {isSkippable}, sentence: \"{sentenceText?.Substring(0, System.Math.Min(30, sentenceText?.Length ?? 0))}...\", marks: {functionMarks?.Length ?? 0}");
      clipQueue.Enqueue(new QueuedClip(clip, isSkippable, sentenceText, functionMarks));
      // Playback starts only when idle; while the loop is running it will pick up the new clip
      // when it reaches it.
      if (!isPlaying) StartPlayback();
    }

    /* internal helpers */

    private void StartPlayback() {
      // Stop any existing coroutine to prevent overlapping coroutines
      if (playbackCoroutine != null) {
        StopCoroutine(playbackCoroutine);
      }
      // Only one loop may run at a time, so two loops never dequeue from the same queue or fight
      // over the single AudioSource.
      playbackCoroutine = StartCoroutine(PlaybackLoop());
    }

    /// <summary>
    /// The isPlaying flag is true for the whole life of this coroutine, including the frame gaps
    /// between clips, so Enqueue does not start a second loop.
    /// </summary>
    private IEnumerator PlaybackLoop() {
      isPlaying = true;

      while (clipQueue.Count > 0) {
        var c = clipQueue.Dequeue();
        var clip = c.Clip;
        currentClipIsSkippable = c.IsSkippable;

        Log($"Playing clip: {clip.name} (skippable: {currentClipIsSkippable})");
        OnClipStarted?.Invoke(clip);

        // Fire sentence playback event if sentence text is provided
        if (!string.IsNullOrEmpty(c.SentenceText)) {
          OnSentencePlaybackStarted?.Invoke(c.SentenceText);
        }

        // Fire sentence playback event with function marks if provided
        if (c.FunctionMarks != null && c.FunctionMarks.Length > 0) {
          // This can fire with null sentence text when marks exist but no text was given, and it
          // fires after the plain sentence event for the same clip.
          OnSentencePlaybackStartedWithMarks?.Invoke(c.SentenceText, c.FunctionMarks);
        }

        // A missing Initialize call leaves audioSource null and this line throws.
        audioSource.clip = clip;
        audioSource.Play();

        while (audioSource.isPlaying || isPaused) yield return null;

        OnClipFinished?.Invoke(clip);
        Log($"Finished clip: {clip.name}");
        // Clips are destroyed after playback, so callers must not reuse a clip they enqueued.
        Destroy(clip); // free PCM data once done
      }

      // This reset runs only when the queue drains on its own. Clear stops the coroutine first, so
      // it skips this line and OnQueueEmpty does not fire.
      currentClipIsSkippable = false; // Reset when queue is empty
      isPlaying = false;
      OnQueueEmpty?.Invoke();
      Log("Queue empty");
    }

    /* public helpers */

    /// <summary>Stop playback and discard any queued clips.</summary>
    public void Clear() {
      // Stop any running coroutine
      if (playbackCoroutine != null) {
        // Stopping the coroutine drops the current clip without firing OnClipFinished; it is
        // destroyed below along with the clips still in the queue.
        StopCoroutine(playbackCoroutine);
        playbackCoroutine = null;
      }

      // Stop current audio
      if (audioSource != null && audioSource.isPlaying) audioSource.Stop();
      // While the loop was running, the source holds the clip the loop dequeued and owned
      if (isPlaying && audioSource != null && audioSource.clip != null) Destroy(audioSource.clip);
      
      // Clear all clips and free memory
      while (clipQueue.Count > 0) { 
        var queuedClip = clipQueue.Dequeue();
        Destroy(queuedClip.Clip); 
      }
      
      isPaused = false;
      isPlaying = false;
      Log("Cleared queue");
    }
    
    /// <summary>Skip currently playing clip and advance to next</summary>
    public bool SkipCurrent() {
      if (audioSource != null && audioSource.isPlaying) {
        Log($"Skipping current clip (skippable: {currentClipIsSkippable})");
        // The loop then sees isPlaying false on its next frame and moves on. A paused clip is not
        // playing, so it cannot be skipped here.
        audioSource.Stop(); // This will trigger the completion and move to next clip
        return true;
      }
      return false;
    }
    
    /// <summary>Skip all skippable clips in the queue, preserving non-skippable ones</summary>
    public bool SkipAllSkippable() {
      bool skippedAny = false;
      
      // First skip the currently playing clip
      if (audioSource != null && audioSource.isPlaying) {
        Log($"Skipping currently playing clip (was skippable: {currentClipIsSkippable})");
        audioSource.Stop();
        skippedAny = true;
      }
      
      // Remove all skippable clips from queue, keep non-skippable ones
      if (clipQueue.Count > 0) {
        // Kept clips go through a second queue so the non-skippable ones stay in their original
        // order.
        var tempQueue = new Queue<QueuedClip>();
        while (clipQueue.Count > 0) {
          var c = clipQueue.Dequeue();
          if (c.IsSkippable) {
            Log($"Removing skippable clip from queue: {c.Clip.name}");
            skippedAny = true;
          } else {
            Log($"Preserving SpeechClip in queue: {c.Clip.name}");
            tempQueue.Enqueue(c);
          }
        }
        // Put back the non-skippable clips
        while (tempQueue.Count > 0) {
          clipQueue.Enqueue(tempQueue.Dequeue());
        }
        
        // If we have clips remaining after filtering and we're not currently playing, start playback
        if (clipQueue.Count > 0 && !isPlaying) {
          StartPlayback();
        }
      }
      
      if (!skippedAny) {
        Log("Nothing to skip");
      }
      
      return skippedAny;
    }
    
    public bool HasNextClip => clipQueue.Count > 0;

    /// <summary>Pause current playback (clips stay queued).</summary>
    public void Pause() {
      if (audioSource != null) {
        audioSource.Pause();
        // The loop's wait checks this flag because a paused AudioSource reports isPlaying as false
        // and would otherwise be treated as finished.
        isPaused = true;
        Log("Paused");
      }
    }

    /// <summary>Resume paused playback.</summary>
    public void Resume() {
      if (audioSource != null) {
        audioSource.UnPause();
        isPaused = false;
        Log("Resumed");
      }
    }

    /// <summary>Set output volume (0‑1).</summary>
    public void SetVolume(float volume) {
      // Out-of-range values are clamped, so 1.5 becomes 1 and -0.2 becomes 0.
      if (audioSource != null)
        audioSource.volume = Mathf.Clamp01(volume);
    }

    /// <summary>True while a clip is playing.</summary>
    public bool IsPlaying => isPlaying;

    /// <summary>Clips waiting in the queue.</summary>
    public int QueueLength => clipQueue.Count;

    private void Log(string message) {
      if (debugMode) Debug.Log($"[AudioPlaybackQueue] {message}");
    }

    private void OnDestroy() {
      // Destroying the component also frees every clip still waiting in the queue.
      Clear();
    }
    
    private struct QueuedClip {
      public AudioClip Clip;
      public bool IsSkippable;
      public string SentenceText;
      public ClaraFunctionMark[] FunctionMarks;
      
      public QueuedClip(AudioClip clip, bool isSkippable, string sentenceText, ClaraFunctionMark[] marks) {
        Clip = clip;
        IsSkippable = isSkippable;
        SentenceText = sentenceText;
        FunctionMarks = marks;
      }
    }
  }
}
