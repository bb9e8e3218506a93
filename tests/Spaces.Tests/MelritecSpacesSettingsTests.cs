/*
 * Tests the settings panel, the hotkeys, the input-field lock and the language dropdown by driving
 * scene scripts and reading back state. The volume test follows slider values from linear into
 * decibels in the mixer and in PlayerPrefs. The hotkey test taps keys, then repeats them while an
 * input field has focus to check that they are blocked. The language test selects a locale first,
 * then checks what the dropdown shows and what a new choice announces.
 */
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

        [Fact]
        public void MasterSliderInARoomSetsTheMixerAndStoresDecibels()
        {
            // Builds a room with the settings panel, reads the default slider and mixer values,
            // moves the master slider, then presses the render-scale button.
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
            // Decibels are 20·log10 of the linear value, so 0.5 becomes 20·log10(0.5) ≈ -6.0206
            // and 1 becomes 0.
            Assert.Contains("mixer.parameters = {MasterVolume: 0, VoiceVolume: -6.0206,", output);
            // PlayerPrefs stores the decibel value, not the slider's linear value.
            Assert.Contains("PlayerPrefs.GetFloat -> -6.0206", output);
            Assert.Contains("mixer.parameters = {MasterVolume: -6.0206, VoiceVolume: -6.0206,", output);
            // A render-scale step of 0.05 is shown as 105%.
            Assert.Contains("settings/renderScalingText.TextMeshProUGUI.text = 105%", output);
        }
    
        [Fact]
        public void HotkeysMuteFlyEditAndToggleClaraButNotWhileAnInputFieldHasFocus()
        {
            // Wires walking and flight controllers into the movement controller, the hotkey
            // manager with the mute flag, an input field, the assistant chat and its
            // speech-to-text service.
            Run(Room(@"
set custom.allowEditModeForGuests true
new walker SpacesDesktopPlayerController
new walker/pivot
new walker/pivot/flight DesktopFlightController
set walker/pivot/flight.DesktopFlightController.firstPerson walker
new movement DesktopMovementModeController
set movement.DesktopMovementModeController.walkController walker
set movement.DesktopMovementModeController.flightController walker/pivot/flight
new hotkeys HotkeyManager
set hotkeys.HotkeyManager.muteBool mute
set hotkeys.HotkeyManager.firstTimeUserHelpUI help
new field TMP_InputField SpacesInputFieldSettings
new prefabs/bubble ClaraChatMessageUI HorizontalLayoutGroup
new chat ClaraChatUI ClaraAIService ClaraChatManager
set chat.ClaraChatUI.messagePrefab prefabs/bubble
asset micConfig ClaraSTTConfig
new mic ClaraSTTService
set mic.ClaraSTTService.config micConfig
new claraKeys ClaraHotkeyHandler
"));
            var hotkeys = Find<HotkeyManager>();
            var movement = Find<Melritec.Spaces.PlayerMovement.DesktopMovementModeController>();
            var chat = Find<Melritec.Spaces.Clara.ClaraChatManager>();
            // After these four taps the player is muted, flying, in edit mode and has the
            // assistant chat open.
            Host("key M\nkey Q\nstep\nkey F\nkey Y");
            Assert.True(Find<MuteRecorder>().muteBool.Value);
            Assert.Equal(Melritec.Spaces.PlayerMovement.DesktopMovementModeController.MovementMode.Flight, movement.CurrentMode);
            Assert.Equal(GamemodeManager.Gamemode.Edit, GamemodeManager.Instance.gameMode);
            Assert.True(chat.IsChatOpen); // a tap toggles the assistant's chat
            Assert.False(Get<bool>(hotkeys, "enableMenuHotkey")); // the open chat takes Escape
            // Holding Q for 0.2 s while flying does not start a recording.
            EngineInput.Press(KeyCode.Q); // no recording while flying
            Engine.Wait(0.2f);
            Assert.False(Find<Melritec.Spaces.Clara.STT.ClaraSTTService>().IsRecording);
            EngineInput.Release(KeyCode.Q);

            // With text typed into the focused field, M and Y change nothing: mute stays on, edit
            // mode stays on and movement is disabled.
            Host("type field Hallo\nkey M\nkey Y");
            Assert.True(Find<MuteRecorder>().muteBool.Value);
            Assert.Equal(GamemodeManager.Gamemode.Edit, GamemodeManager.Instance.gameMode);
            Assert.False(movement.MovementEnabled);
            // Taking focus away from the field turns hotkeys and movement back on, so the next M
            // turns mute off.
            Find<TMPro.TMP_InputField>().DeactivateInputField();
            Assert.True(hotkeys.HotkeysEnabled && movement.MovementEnabled);
            Host("key M");
            Assert.False(Find<MuteRecorder>().muteBool.Value);
        }
    
        [Fact]
        public void TheLanguageDropdownFollowsTheLocaleAndAChoiceIsAnnouncedToContent()
        {
            // German is added and selected before the dropdown is built, so the dropdown opens at
            // index 1.
            var german = UnityEngine.Localization.Locale.CreateLocale("de");
            UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales.AddLocale(german);
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = german;
            var announced = new System.Collections.Generic.List<string>();
            // The event is static, so the listener is removed in finally to keep it from reaching
            // other tests.
            Melritec.Spaces.SDK.SpacesHelper.OnLanguageChanged += announced.Add;
            try
            {
                Run(@"
new language LanguageDropdown
set language.LanguageDropdown.supportedLanguages {""localeCode"":""en"",""displayName"":""English""} {""localeCode"":""de"",""displayName"":""Deutsch""}
step
print language/dropdown.TMP_Dropdown.value
set language/dropdown.TMP_Dropdown.value 0
");
                // Choosing index 0 switches the locale to English and announces "en" exactly once.
                Assert.Equal("en", UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale.Identifier.Code);
                Assert.Equal(new[] { "en" }, announced);
                Assert.Contains("Set dropdown selection to index 1 for locale de", Logs);
            }
            finally { Melritec.Spaces.SDK.SpacesHelper.OnLanguageChanged -= announced.Add; }
        }
    }
}
