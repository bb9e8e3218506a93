/*
 * Polls its SnapField each frame. When an object first snaps in, it turns off that object's
 * collider and opens its OpenCloseAnimationTrigger 1.5 s later.
 */
using Pritatec;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(SnapField))]
public class SnapfieldAnimationTrigger : MonoBehaviour
{
    OpenCloseAnimationTrigger mAnimator;
    SnapField snapField;

    // Start is called before the first frame update
    void Start()
    {
        snapField = GetComponent<SnapField>();
    }

    // Update is called once per frame
    void Update()
    {
        if (snapField.snappedObject != null && mAnimator == null)
        {
            // Once mAnimator holds a component, later frames skip this block.
            mAnimator = snapField.snappedObject.gameObject.GetComponent<OpenCloseAnimationTrigger>();
            snapField.snappedObject.gameObject.GetComponent<Collider>().enabled = false;
            StartCoroutine(DelayedAnimation());
        }
    }

    IEnumerator DelayedAnimation()
    {
        yield return new WaitForSeconds(1.5f);
        mAnimator.Open();
    }
}
