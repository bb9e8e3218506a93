/*
 * Shows one of two arrows depending on how an angle compares with targetAngle, and hides both
 * inside the tolerance band.
 */
using Pritatec;
using UnityEngine;

public class HaarlinealArrows : MonoBehaviour
{
    [SerializeField] private GameObject arrow1;
    [SerializeField] private GameObject arrow2;

    public float targetAngle = 15;
    public float tolerance = 1.5f;
    public void UpdateArrowState(float angle)
    {
        // With 15 and 1.5: an angle of 16 hides both, 10 shows arrow1 and 20 shows arrow2. At the
        // band edges, 13.5 shows arrow1 and 16.5 shows arrow2.
        if (angle < targetAngle + tolerance && angle > targetAngle - tolerance)
        {
            arrow1.SetActive(false);
            arrow2.SetActive(false);
        }
        else if (angle < tolerance + targetAngle)
        {
            arrow1.SetActive(true);
            arrow2.SetActive(false);
        }
        else if (angle >= targetAngle - tolerance)
        {
            arrow1.SetActive(false);
            arrow2.SetActive(true);
        }
    }

    public void EnableArrows()
    {
        arrow1.SetActive(true);
        arrow2.SetActive(true);
    }
    public void DisableArrows()
    {
        arrow1.SetActive(false);
        arrow2.SetActive(false);
    }

}
