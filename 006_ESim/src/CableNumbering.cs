using TMPro;
using UnityEngine;

public class CableNumbering : MonoBehaviour
{
    public int cableNumber;
    // Start is called before the first frame update
    void Start()
    {
        // Every TextMeshPro below this object shows the same number.
        var textFields = GetComponentsInChildren<TextMeshPro>();
        foreach (var textField in textFields)
        {
            textField.text = cableNumber.ToString();
        }
    }
}
