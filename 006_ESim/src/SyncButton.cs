using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[ExecuteInEditMode]
public class SyncButton : MonoBehaviour
{
    [SerializeField]
    private string uniqueID;

    public UnityEvent onClick;

    private UnityAction clickListener;

    void OnEnable()
    {
        // Each enable adds a listener, removed again on disable; in edit mode too, because of ExecuteInEditMode.
        if (clickListener == null) clickListener = delegate { onClick.Invoke(); };
        this.GetComponent<Button>().onClick.AddListener(clickListener);
    }

    void OnDisable()
    {
        Button button = this.GetComponent<Button>();
        if (button != null && clickListener != null) button.onClick.RemoveListener(clickListener);
    }

}
