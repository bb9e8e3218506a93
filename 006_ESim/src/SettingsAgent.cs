/*
 * Binds one UI control to one SettingsManager option. ChangeValue applies the signed valueChange
 * step to that option, and UpdateValueText writes the manager's formatted value into a TextMeshPro
 * label. The manager is looked up once in Start, which also fills the label, so with no manager
 * present both methods log an error and do nothing.
 */
using UnityEngine;
using TMPro;

public class SettingsAgent : MonoBehaviour
{
    public enum SettingsOption
    {
        MasterVolume,
        BackgroundVolume,
        ForegroundVolume,
        VoiceVolume,
        RenderScale,
        FlightSpeed,
        FlightBreaking,
        FlightAcceleration
    }

    public SettingsOption settingsOption;
    /// <summary>
    /// This is a signed step. For the four volumes, a positive value calls the Increase method and
    /// a zero or negative one calls Reduce with its magnitude, so -10 lowers the volume by 10.
    /// Other options receive the value as is.
    /// </summary>
    public float valueChange;
    public TextMeshProUGUI valueText;
    SettingsManager settingsManager;


    void Start()
    {
        // Returns null when no active SettingsManager exists, which the null checks below catch.
        settingsManager = FindObjectOfType<SettingsManager>();
        UpdateValueText();
    }

    public void ChangeValue()
    {
        if (settingsManager == null)
        {
            Debug.LogError("SettingsManager not found");
            return;
        }

        switch (settingsOption){
            case (SettingsOption.MasterVolume):
                // A zero step takes the Reduce branch, which leaves the level as it is.
                if(valueChange > 0)
                    settingsManager.IncreaseMasterVolume(valueChange);
                else
                    settingsManager.ReduceMasterVolume(-valueChange);
                break;
            case (SettingsOption.BackgroundVolume):
                if(valueChange > 0)
                    settingsManager.IncreaseBackgroundVolume(valueChange);
                else
                    settingsManager.ReduceBackgroundVolume(-valueChange);
                break;
            case (SettingsOption.ForegroundVolume):
                if(valueChange > 0)
                    settingsManager.IncreaseForegroundVolume(valueChange);
                else
                    settingsManager.ReduceForegroundVolume(-valueChange);
                break;
           case (SettingsOption.VoiceVolume):
                if(valueChange > 0)
                    settingsManager.IncreaseVoiceVolume(valueChange);
                else
                    settingsManager.ReduceVoiceVolume(-valueChange);
                break;
            case (SettingsOption.RenderScale):
                // Render scale and flight values get the signed step directly; the manager clamps
                // them to their ranges.
                settingsManager.ChangeRenderScaling(valueChange);
                break;
            case (SettingsOption.FlightSpeed):
                settingsManager.ChangeFlightSpeed(valueChange);
                break;
            case (SettingsOption.FlightBreaking):
                settingsManager.ChangeFlightBreaking(valueChange);
                break;
            case (SettingsOption.FlightAcceleration):
                settingsManager.ChangeFlightAcceleration(valueChange);
                break;
        }
        // Refreshed after each change so the label shows the value after the manager's clamping or
        // refusal.
        UpdateValueText();
    }

    public void UpdateValueText()
    {
        // A missing label is allowed silently, unlike a missing manager.
        if (valueText == null)
        {
            return;
        }
        if (settingsManager == null)
        {
            Debug.LogError("SettingsManager not found");
            return;
        }

        switch (settingsOption)
        {
           case (SettingsOption.MasterVolume):
                // The text comes preformatted from the manager; a master volume of 80 shows as 80
                // %.
                valueText.text = settingsManager.GetMasterVolume();
                break;
            case (SettingsOption.BackgroundVolume):
                valueText.text = settingsManager.GetBackgroundVolume();
                break;
            case (SettingsOption.ForegroundVolume):
                valueText.text = settingsManager.GetForegroundVolume();
                break;
           case (SettingsOption.VoiceVolume):
                valueText.text = settingsManager.GetVoiceVolume();
                break;
           case (SettingsOption.RenderScale):
                valueText.text = settingsManager.GetRenderScale();
                break;
            case (SettingsOption.FlightSpeed):
                valueText.text = settingsManager.GetFlightSpeed();
                break;
            case (SettingsOption.FlightBreaking):
                valueText.text = settingsManager.GetFlightBreaking();
                break;
            case (SettingsOption.FlightAcceleration):
                valueText.text = settingsManager.GetFlightAcceleration();
                break;
        }
    }
}
