using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[ExecuteInEditMode]
public class SyncButton : MonoBehaviour
{
    [SerializeField]
    private string uniqueID;

    public UnityEvent onClick;

    void OnEnable()
    {
        // Each enable adds another listener; in edit mode too, because of ExecuteInEditMode.
        this.GetComponent<Button>().onClick.AddListener(delegate { onClick.Invoke(); });
    }

}
