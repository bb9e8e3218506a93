// Stand-in for the Oculus integration's OVRScreenFade: a fade level that goes to 0 (fade in) or 1 (fade out) over fadeTime in game time; nothing is drawn.
using System.Collections;
using UnityEngine;

public partial class OVRScreenFade : MonoBehaviour
{
    public float fadeTime = 2.0f;
    public Color fadeColor = new Color(0.01f, 0.01f, 0.01f, 1.0f);
    [System.NonSerialized] float fadeLevel;
    [System.NonSerialized] Coroutine fading;

    /// <summary>The current fade: 0 clear, 1 fully covered by fadeColor.</summary>
    public float currentAlpha => fadeLevel;

    public void FadeIn() => Fade(1, 0);
    public void FadeOut() => Fade(fadeLevel, 1);

    public void SetFadeLevel(float level)
    {
        if (fading != null) StopCoroutine(fading);
        fading = null;
        fadeLevel = Mathf.Clamp01(level);
    }

    // What a level load does: fade in from black.
    void OnLevelFinishedLoading(int level) => FadeIn();

    void Fade(float from, float to)
    {
        if (fading != null) StopCoroutine(fading);
        fading = StartCoroutine(Fading(from, to));
    }

    IEnumerator Fading(float from, float to)
    {
        for (float t = 0; t < fadeTime; t += Time.deltaTime)
        {
            fadeLevel = Mathf.Lerp(from, to, t / fadeTime);
            yield return null;
        }
        fadeLevel = to;
        fading = null;
    }
}
