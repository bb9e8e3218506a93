using System.Globalization;
using Melritec.Spaces;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 005: the settings panel, language, hotkeys and the input-field lock.</summary>
    public class MelritecSpacesSettingsTests : RoomTest
    {

        [Fact] // H4
        public void MasterSliderInARoomSetsTheMixerAndStoresDecibels()
        {
            string output = Run(Room(SettingsPanel) + @"
print settings/masterVolumeSlider.Slider.value
print settings/voiceVolumeSlider.Slider.value
print mixer.parameters
set settings/masterVolumeSlider.Slider.value 0.5
call PlayerPrefs.GetFloat MasterVolume
print mixer.parameters
call settings.SettingsManager.OnRenderScaleButton 0.05
print settings/renderScalingText.TextMeshProUGUI.text
");
            Assert.Contains("Fusion Connected! Room name: lab", output);
            // Defaults are linear: 1 is 0 dB, 0.5 is -6 dB; the slider shows them linear again.
            Assert.Contains("settings/masterVolumeSlider.Slider.value = 1\n", output);
            Assert.Contains("settings/voiceVolumeSlider.Slider.value = 0.5\n", output);
            Assert.Contains("mixer.parameters = {MasterVolume: 0, VoiceVolume: -6.0206,", output);
            Assert.Contains("PlayerPrefs.GetFloat -> -6.0206", output);
            Assert.Contains("mixer.parameters = {MasterVolume: -6.0206, VoiceVolume: -6.0206,", output);
            Assert.Contains("settings/renderScalingText.TextMeshProUGUI.text = 105%", output);
        }
    }
}
