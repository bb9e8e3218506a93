/*
 * Animates the object's uniform local scale between a small and a big size with a coroutine that
 * eases along a smoothstep curve. Start builds both target vectors and can snap straight to the
 * small one. ScaleUp and ScaleDown do nothing when the scale already exactly equals their target;
 * otherwise each animates from the full opposite size.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ScaleAnimation : MonoBehaviour
{
    [SerializeField]
    private float animationTime; //seconds
    [SerializeField]
    private float bigScale;
    [SerializeField]
    private float smallScale;

    private Vector3 small;
    private Vector3 big;

    public bool startScaledDown;

    void Start()
    {
        small = new Vector3(smallScale, smallScale, smallScale);
        big = new Vector3(bigScale, bigScale, bigScale);

        if (startScaledDown)
        {
            gameObject.transform.localScale = small;
        }
    }

    public void ScaleUp()
    {
        if (gameObject.transform.localScale == big)
        {
            return;
        }

        StartCoroutine(ScalingAnimation(small, big));
    }

    public void ScaleDown()
    {
        if (gameObject.transform.localScale == small)
        {
            return;
        }

        StartCoroutine(ScalingAnimation(big, small));
    }

    IEnumerator ScalingAnimation(Vector3 fromScale, Vector3 toScale)
    {
        float elapsedTime = 0f;

        while (elapsedTime < animationTime)
        {
            // fcsP is the normalized progress t in [0, 1). result is smoothstep 3t² − 2t³: at t =
            // 0.5 this gives 0.75 − 0.25 = 0.5, and the slope is zero at both ends.
            float fcsP = elapsedTime / animationTime;
            float fcsPsqr = fcsP * fcsP;
            const float expCoef = 3.0f;
            float result = expCoef * fcsPsqr - 2.0f * fcsPsqr * fcsP;

            gameObject.transform.localScale = Vector3.Slerp(fromScale, toScale, result);

            elapsedTime += Time.deltaTime;

            yield return null;
        }

        // The loop exits before t reaches 1, so the exact target is set here; the equality checks
        // in ScaleUp and ScaleDown depend on this exact value.
        gameObject.transform.localScale = toScale;

        yield return null;
    }
}
