/*
 * Shows a text label over a sprite background for a given time, then hides the root object.
 * ShowText starts one coroutine at a time. That coroutine sets the text, waits a frame, fits the
 * background's height to the rendered text and waits out the duration. Hide both deactivates the
 * root and stops any running coroutine, so it can be called early to cut the display short.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;

namespace Spaces.Common
{
    public class InfoPopup : MonoBehaviour
    {
        [SerializeField] GameObject root;
        [SerializeField] TMP_Text lable;
        [SerializeField] SpriteRenderer backgroundRenderer;
        [SerializeField] float textYBorder = 0.03f;
        Coroutine showCoroutine;
        
        Vector3 defaultOffset;
        

        void Start()
        {
            root.SetActive(false);
        }

        public void ShowText(string text, float duration)
        {
            // Null or empty text, or a duration of zero or less, hides the popup instead of
            // showing it.
            if (text != null && text.Length > 0 && duration > 0)
            {
                // Stopping the earlier coroutine keeps its timer from hiding the new text early.
                if (showCoroutine != null)
                {
                    StopCoroutine(showCoroutine);
                }
                showCoroutine = StartCoroutine(ShowTextCoroutine(text, duration));
            }
            else
            {
                Hide();
            }
        }

        void MinimizeBackgroundSize()
        {
            Vector2 size = backgroundRenderer.size;
            size.y = 0;
            backgroundRenderer.size = size;
        }

        void ChangeBackgroundSizeToRequired()
        {
            Vector2 size = backgroundRenderer.size;

            if (lable.text.Length > 0)
            {   
                // The rendered height is scaled by 0.01 and padded; e.g. a height of 150 gives 1.5
                // + 0.03 = 1.53.
                size.y = lable.GetRenderedValues().y * 0.01f + textYBorder;
            }
            else
            {
                size.y = 0;
            }

            backgroundRenderer.size = size;
        }
        
        System.Collections.IEnumerator ShowTextCoroutine(string text, float duration)
        {
            lable.text = text;
            root.SetActive(true);
            
            // Waiting one frame lets the new text be laid out before its rendered size is
            // measured.
            yield return null;
            ChangeBackgroundSizeToRequired();

            yield return new WaitForSeconds(duration);

            Hide();
        }

        public void Hide()
        {
            root.SetActive(false);
            // The handle is cleared so a later ShowText does not stop a coroutine that has already
            // ended.
            if (showCoroutine != null)
            {
                StopCoroutine(showCoroutine);
                showCoroutine = null;
            }
        }
    }
}
