/*
 * Drives the tester's display: turning it on and off, switching between sub-screens, and writing
 * measured values into TextMeshPro fields. Each setter stores the raw value and then shows either
 * a reading or a placeholder, where a negative value means no reading, or for insulation
 * resistance a value above the range. The formatMeasuredValue overloads turn a number and unit
 * into display text with three-decimal rounding.
 */
using UnityEngine;
using TMPro;
using System;

public class ProfitestScreenController : MonoBehaviour
{
    [SerializeField] private GameObject mainScreen;
    [SerializeField] private GameObject[] screens;

    [SerializeField] private GameObject clockwisePhaseRotationIcon;
    [SerializeField] private GameObject counterClockwisePhaseRotationIcon;
    [SerializeField] private TextMeshProUGUI rloMeasuredOhmText;
    [SerializeField] private TextMeshProUGUI risoMeasuredOhmText;
    [SerializeField] private TextMeshProUGUI uMeasuredVoltText;
    [SerializeField] private TextMeshProUGUI uMeasuredHZText;
    [SerializeField] private TextMeshProUGUI phaseMeasuredRotationText;
    [SerializeField] private TextMeshProUGUI deltaTMeasuredText;
    [SerializeField] private TextMeshProUGUI iDeltaNMeasuredText;

    /// <summary>
    /// Placeholder shown wherever no valid reading exists.
    /// </summary>
    private string noValueString = "---";
    private float rloMeasuredOhm;
    private float risoMeasuredOhm;
    private float uMeasuredVolt;
    private float uMeasuredHz;
    private int phaseMeasuredRotation; // 1 entspricht "Rechtsdrehung" 123; -1 entspricht "Linksdrehung" 321
    private float deltaTMeasuredmS;
    private float iDeltaNMeasuredmA;

    public void TurnOnScreen()
    {
        mainScreen.SetActive(true);
    }

    public void TurnOffScreen()
    {
        mainScreen.SetActive(false);
    }

    public string formatMeasuredValue(float value, string unit)
    {
        // Rounds to three decimals and appends the unit with no space, e.g. 0.12345 and "Ω" give
        // 0.123Ω with the current culture's decimal separator; the decimal cast throws
        // OverflowException for NaN or values beyond decimal's range.
        return Math.Round((decimal)value, 3).ToString() + unit;
    }

    public string formatMeasuredValue(float value, FlukeController.SampleMode mode)
    {

        Debug.Log("Incoming Value: " + value.ToString());

        // Every mode outside the four named cases is treated as amperes.
        string unit = "";
        if (mode == FlukeController.SampleMode.RLO || mode == FlukeController.SampleMode.RISO)
        {
            unit = "Ω";
        }
        else if (mode == FlukeController.SampleMode.V)
        {
            unit = "V";
        }
        else if (mode == FlukeController.SampleMode.DELTA_T)
        {
            unit = "mS";
        }
        else if (mode == FlukeController.SampleMode.I_DELTA_N)
        {
            unit = "mA";
        }
        else
        {
            unit = "A";
        }

        // Negative input means no reading, except for RISO, where it means above the range.
        if (value < 0)
        {
            if (mode == FlukeController.SampleMode.RISO)
            {
                return "> 1MΩ";
            }
            return noValueString;
        }

        // Scaling by 1000 either drops a milli prefix (1500 mS becomes 1.5 S) or adds kilo (2500 Ω
        // becomes 2.5 kΩ).
        if (value >= 1000)
        {
            value = value / 1000;
            Debug.Log(unit + " Contains m? = " + unit.Contains("m").ToString());
            if (unit.Contains("m"))
            {
                Debug.Log(unit);
                unit = unit.Replace("m", "");
                Debug.Log(unit);
            }
            else
            {
                if (unit == "") unit = mode.ToString();
                unit = "k" + unit;
            }
        }
        
        Debug.Log("formatted Value: " + Math.Round((decimal)value, 3).ToString() + " " + unit);

        // Unlike the other overload, a space separates value and unit, e.g. 1234.5678 in RLO mode
        // gives "1.235 kΩ".
        return Math.Round((decimal)value, 3).ToString() + " " + unit;
    }

    public void SetQuizTimeText()
    {
        // Overwrites every readout with the same banner until a setter or ResetMeasuredValues
        // replaces it.
        string quizTimeString = "   Quiz Time!   ";
        rloMeasuredOhmText.SetText(quizTimeString);
        risoMeasuredOhmText.SetText(quizTimeString);
        uMeasuredVoltText.SetText(quizTimeString);
        uMeasuredHZText.SetText(quizTimeString);
        phaseMeasuredRotationText.SetText(quizTimeString);
        deltaTMeasuredText.SetText(quizTimeString);
        iDeltaNMeasuredText.SetText(quizTimeString);
    }

    public void SetRLOMeasureValue(float ohm)
    {
        rloMeasuredOhm = ohm;
        if (rloMeasuredOhm < 0)
        {
            rloMeasuredOhmText.SetText(noValueString);
            return;
        }
        // E.g. 0.4567 shows "0.457Ω", rounded and without a space, unlike the voltage and time
        // readouts.
        rloMeasuredOhmText.SetText(Math.Round((decimal)rloMeasuredOhm, 3).ToString() + "Ω");
    }

    public void SetRISOMeasureValue(float ohm)
    {
        risoMeasuredOhm = ohm;
        if (risoMeasuredOhm < 0)
        {
            // A negative insulation resistance is shown as beyond the meter's range rather than as
            // missing.
            risoMeasuredOhmText.SetText("> 1MΩ");
            return;
        }
        risoMeasuredOhmText.SetText(Math.Round((decimal)risoMeasuredOhm, 3).ToString() + "Ω");
    }

    public void SetUMeasureValue(float voltage, float hz, int phaseRotation)
    {
        uMeasuredVolt = voltage;
        uMeasuredHz = hz;
        phaseMeasuredRotation = phaseRotation;
        // The phase text is reset first, so it stays "---" when the voltage is negative or
        // phaseRotation is zero.
        phaseMeasuredRotationText.SetText(noValueString);
        if (uMeasuredVolt < 0)
        {
            uMeasuredVoltText.SetText("0 V");
            uMeasuredHZText.SetText(noValueString);
        }
        else
        {
            // Voltage and frequency are shown unrounded, in the float's default formatting.
            uMeasuredVoltText.SetText(uMeasuredVolt.ToString() + " V");
            uMeasuredHZText.SetText(uMeasuredHz.ToString() + " Hz");
            if (phaseRotation > 0)
            {
                phaseMeasuredRotationText.SetText("123");
            }

            else if (phaseRotation < 0)
            {
                phaseMeasuredRotationText.SetText("321");
            }
        }
    }

    public void SetPhaseMeasureValue(float voltage, float hz, int phaseRotation)
    {
        // Phase readings share the voltage readouts, so this only forwards.
        SetUMeasureValue(voltage, hz, phaseRotation);
    }

    public void Set_Delta_T_MeasureValue(float mS)
    {
        Debug.Log(mS);
        deltaTMeasuredmS = mS;
        if (deltaTMeasuredmS < 0)
        {
            deltaTMeasuredText.SetText(noValueString);
            return;
        }
        // Shown unrounded, with the same mS suffix used throughout this class.
        deltaTMeasuredText.SetText(deltaTMeasuredmS.ToString() + " mS");
    }

    public void Set_I_Delta_N_MeasureValue(float mA)
    {
        Debug.Log(mA);
        iDeltaNMeasuredmA = mA;
        if (iDeltaNMeasuredmA < 0)
        {
            iDeltaNMeasuredText.SetText(noValueString);
            return;
        }
        iDeltaNMeasuredText.SetText(iDeltaNMeasuredmA.ToString() + " mA");
    }

    public void ResetMeasuredValues()
    {
        // Only the RLO and RISO values are zeroed in memory; the voltage readout shows "0" instead
        // of the placeholder, and the phase readout keeps its text.
        rloMeasuredOhm = 0;
        rloMeasuredOhmText.SetText(noValueString);

        risoMeasuredOhm = 0;
        risoMeasuredOhmText.SetText(noValueString);

        uMeasuredVoltText.SetText("0");

        uMeasuredHZText.SetText(noValueString);

        deltaTMeasuredText.SetText(noValueString);

        iDeltaNMeasuredText.SetText(noValueString);
    }

    public void SwitchScreens(int screenID)
    {
        // All sub-screens are hidden first so only the chosen one ends up shown; an index outside
        // the array throws after they are hidden.
        foreach(var screen in screens)
        {
            screen.SetActive(false);
        }
        screens[screenID].SetActive(true);
    }
}
