/*
 * Shows a label while the mouse hovers. Each hover frame pushes the hide back to 0.2 s later, so
 * the label vanishes shortly after the pointer leaves.
 */
using UnityEngine;

public class InfoObject : MonoBehaviour
{
    [SerializeField] GameObject infoLabel;

    void Start()
    {
        HideInfo();
    }

    public void ShowInfo()
    {
        CancelInvoke("HideInfo");
        infoLabel.SetActive(true);
        Invoke("HideInfo", 0.2f);
    }

    void HideInfo()
    {
        infoLabel.SetActive(false);
    }

    public void OnMouseOver()
    {
        ShowInfo();
    }
}
