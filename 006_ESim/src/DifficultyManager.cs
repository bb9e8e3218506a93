/*
 * Loads a difficulty index from PlayerPrefs at Start and mirrors it into the VR dropdown and, when
 * one is assigned, the desktop dropdown. SelectDifficultyMode saves each choice at once. The
 * active mode behind IsEasyModeActive, where 0 means easy, changes only through
 * UpdateDifficultyMode.
 */
using TMPro;
using UnityEngine;

public class DifficultyManager : MonoBehaviour
{
    [SerializeField] private TMP_Dropdown DesktopDropdown;
    [SerializeField] private TMP_Dropdown VRDropDown;

    private int _activeMode = 0;
    private int _selectedMode = 0;

    public bool IsEasyModeActive
    {
        get { return _activeMode == 0; }
    }

    private void Start()
    {
        _activeMode = PlayerPrefs.GetInt("SternDreieckAnlauf_DifficultyMode", 0);
        _selectedMode = _activeMode;
        if (DesktopDropdown != null)
        {
            DesktopDropdown.value = _selectedMode;
        }
        VRDropDown.value = _selectedMode;
    }

    public void SelectDifficultyMode(int difficulty)
    {
        _selectedMode = difficulty;
        if (DesktopDropdown != null)
        {
            DesktopDropdown.value = _selectedMode;
        }
        VRDropDown.value = _selectedMode;
        PlayerPrefs.SetInt("SternDreieckAnlauf_DifficultyMode", _selectedMode);
    }

    /// <summary>
    /// Until this runs, IsEasyModeActive still reports the mode loaded in Start, even after new
    /// selections have been saved.
    /// </summary>
    public void UpdateDifficultyMode()
    {
        PlayerPrefs.SetInt("SternDreieckAnlauf_DifficultyMode", _selectedMode);
        _activeMode = _selectedMode;
    }
}
