/*
 * Checks the cabling against an array of expected connections, chosen by difficulty, each of which
 * reports through isConnectionCorrect its wrong objects, a missing screw and too-many objects.
 * Wrong cables are tinted through their LineRenderer material colour, and missing screws are
 * highlighted with a swapped HighlightController config. Both kinds are kept in lists so the reset
 * methods can put back black and the default config captured in Start.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Pritatec;
using UnityEngine;
using UnityEngine.Events;

public class CorrectCableingStateManagerOneEnded : MonoBehaviour
{
    
    [SerializeField] private DifficultyManager _difficultyManager;

    [SerializeField]
    [Tooltip("Color for wrong connections.")]
    private Color wrongCableColor = Color.red;
    [Tooltip("Color for correct connection but wrong cable coloring.")]
    [SerializeField]
    private Color wrongCableColorColor = new Color(1, 0.64f, 0);
    /// <summary>
    /// Not serialized, so resetting always restores black regardless of the cable's starting
    /// colour.
    /// </summary>
    private Color defaultCableColor = Color.black;

    [SerializeField] private HighlightingEffectConfiguration wrongHighlightConfig;

    [SerializeField] private BedienkastenCableConnection[] correctConnectionsEasy;
    public BedienkastenCableConnection[] correctConnectionsHard;

    public UnityEvent everythingCorrect;
    public UnityEvent somethingWrong;
    
    private List<LineRenderer> wrongCables;
    private List<HighlightController> missingCables;

    private HighlightingEffectConfiguration defaultHighlightConfig;
    
    /// <summary>
    /// Evaluated on each access, so a change of difficulty affects the next check at once.
    /// </summary>
    private BedienkastenCableConnection[] correctConnections => _difficultyManager.IsEasyModeActive ? correctConnectionsEasy : correctConnectionsHard;

    IEnumerator Start()
    {
        wrongCables = new List<LineRenderer>();
        missingCables = new List<HighlightController>();
        
        // The lists are created before the wait; the default highlight config is read only after
        // the end of the first frame.
        yield return new WaitForEndOfFrame();

        if (correctConnections != null)
        {
            Debug.Log("Set default color");
            var lineRenderer = correctConnections[0].correctOneEndedCable.transform.parent.GetComponentInChildren<LineRenderer>();

            // This config is what resetMissingCables puts back on every highlighted screw.
            defaultHighlightConfig = correctConnections[0].connection1.point.screw.GetComponent<HighlightController>().config;
        }
    }

    public void TestCorrectness()
    {
        // All returns true for an empty array, so no expected connections count as correct.
        if (correctConnections.All(connection => connection.isConnectionCorrect(out _, out _, out _)))
        {
            resetWrongCables();
            resetMissingCables();
            everythingCorrect.Invoke();
        }
        else
        {
            somethingWrong.Invoke();
        }
    }

    private void resetWrongCables()
    {
        foreach (var lineRenderer in wrongCables)
        {
            lineRenderer.material.color = defaultCableColor;
        }
    }

    private void resetMissingCables()
    {
        foreach (var missingCable in missingCables)
        {
            missingCable.config = defaultHighlightConfig;
            missingCable.UnmarkObject();
        }
    }

    public void ShowWrongConnections()
    {
        resetWrongCables();

        var connections = new List<GameObject>();
        var tooMany = new List<GameObject>();

        foreach (var cableConnection in correctConnections)
        {
            // The first out list is tinted wrongCableColor and the third wrongCableColorColor;
            // each LineRenderer is found among the children of the reported object's parent.
            cableConnection.isConnectionCorrect(out connections, out _, out tooMany);

            foreach (var connection in connections)
            {
                var lineRenderer = connection.transform.parent.GetComponentInChildren<LineRenderer>();
                lineRenderer.material.color = wrongCableColor;
                wrongCables.Add(lineRenderer);
            }

            foreach (var connection in tooMany)
            {
                var lineRenderer = connection.transform.parent.GetComponentInChildren<LineRenderer>();
                lineRenderer.material.color = wrongCableColorColor;
                wrongCables.Add(lineRenderer);
            }
        }
    }

    public void ShowMissingConnections()
    {
        resetMissingCables();
        
        foreach (var cableConnection in correctConnections)
        {
            if (!cableConnection.isConnectionCorrect(out _, out var missingConnections, out _))
            {
                // Only the reported screw, when not null, is highlighted, using
                // wrongHighlightConfig in place of its own config.
                ScrewBehaviour missing = missingConnections;

                if (missing != null)
                {
                    var highlightController = missing.GetComponent<HighlightController>();
                    highlightController.config = wrongHighlightConfig;
                    highlightController.MarkObject();
                    missingCables.Add(highlightController);
                }
            }
        }
    }
}
