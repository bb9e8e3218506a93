/*
 * Loads, applies and saves the player's microphone, push-to-talk, per-group volume and
 * render-scale preferences through PlayerPrefs, and drives the tabbed settings panel. Start
 * resolves the URP asset and loads saved settings, or their defaults, onto the recorder, mixers,
 * sliders and asset. Only after that does it wire the UI listeners, so setting the sliders during
 * load does not reach the save handlers added here. From then on each slider, toggle or button
 * handler applies its change at once and stores it. Volumes are linear values on the sliders and
 * decibels in the mixers and in storage. The microphone list is rebuilt from the recorder's device
 * enumerator each time the audio tab opens, and a routine delayed by one frame opens the help page
 * for the current rig type on first enable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Photon.Voice;
using Melritec.Spaces.PlayerRig;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Melritec.Spaces
{
    public class SettingsManager : MonoBehaviour
    {
        public GameObject SettingsPanelObj;

        [Header("First Tab Button Image")] public Image PreviousButtonImage;

        [Header("Tab Object Contents")] public GameObject GeneralSettingsTabObj;
        public GameObject AudioSettingsTabObj;
        public GameObject VideoSettingsTabObj;
        public GameObject DebugTabObj;
        public GameObject HelpDesktop;
        public GameObject HelpVR;
        public GameObject HelpMobile;


        [Header("Audio Settings Tab")]
        // General
        public GameObject MicToggleParentObj;
        public GameObject MicTogglePrefabObj;

        /// <summary>
        /// Toggle instances built for the current microphone list; each rebuild of the audio tab
        /// destroys and clears them before creating new ones.
        /// </summary>
        private List<GameObject> AllMicToggleObjs = new List<GameObject>();
        /// <summary>
        /// The tab button most recently made non-interactable by TabButton.
        /// </summary>
        private Button button;
        private Recorder localRecorder;

        // Push To Talk
        [SerializeField] private Toggle pushToTalkToggle;
        /// <summary>
        /// Static, so the push-to-talk choice and its change event are shared by every instance and
        /// can be read or subscribed to without a reference to this component. The event fires on
        /// every toggle change, but on load only when the loaded value differs from the previous
        /// one.
        /// </summary>
        public static bool UsePushToTalk;
        public static event Action UsePushToTalkChanged;

        // Volume
        [Header("Volume Slider")]
        [Header("Audio Mixer")]
        public AudioMixerGroup masterMixer;
        public AudioMixerGroup voiceMixer;
        public AudioMixerGroup spatialMixer;
        public AudioMixerGroup nonspatialMixer;
        public AudioMixerGroup ambientMixer;
        public AudioMixerGroup sfxMixer;
        public AudioMixerGroup musicMixer;
        public AudioMixerGroup uiMixer;
        public Slider masterVolumeSlider;
        public Slider voiceVolumeSlider;
        public Slider spatialVolumeSlider;
        public Slider nonspatialVolumeSlider;
        public Slider ambientVolumeSlider;
        public Slider sfxVolumeSlider;
        public Slider musicVolumeSlider;
        public Slider uiVolumeSlider;
        /// <summary>
        /// Text of the most recent dB value written by any of the volume handlers.
        /// </summary>
        private string volumeTooltip;
        
        public Button defaultVolumeButton;

        /// <summary>
        /// Defaults are linear slider values, for example 1 for full volume; they are converted to
        /// dB wherever they are applied.
        /// </summary>
        [SerializeField] [Header("Default Volume Values")]
        private float masterVolumeDefault;

        [SerializeField] private float voiceVolumeDefault;
        [SerializeField] private float spatialVolumeDefault;
        [SerializeField] private float nonspatialVolumeDefault;
        [SerializeField] private float ambientVolumeDefault;
        [SerializeField] private float sfxVolumeDefault;
        [SerializeField] private float musicVolumeDefault;
        [SerializeField] private float uiVolumeDefault;

        [Tooltip("The URP asset to change the render scaling on")] [Header("Default Graphic Values")]
        private UniversalRenderPipelineAsset urpAsset;
        public TextMeshProUGUI renderScalingText;
        [SerializeField] private Button renderButtonLower;
        [SerializeField] private Button renderButtonHigher;
        /// <summary>
        /// Amount the render scale moves per button press; 0.05 means five percentage points.
        /// </summary>
        [SerializeField] private float scalingStep = 0.05f;
        /// <summary>
        /// Current render scale; button presses keep it within 0.5 to 2, and loading sets it from
        /// the saved percent.
        /// </summary>
        private float renderScaling = 1f;

        [Header("Debug Tab")] public TMP_Text DebugText;
        

        /// <summary>
        /// Looks up the PrimaryRecorder of the first VoiceConnection found and caches it; Unity's
        /// == treats a destroyed object as null, so a destroyed recorder is looked up again on the
        /// next access.
        /// </summary>
        private Recorder LocalRecorder
        {
            get
            {
                if (localRecorder == null)
                {
                    localRecorder = FindObjectOfType<VoiceConnection>().PrimaryRecorder;
                }

                return localRecorder;
            }
        }

        private const string SETTINGS_MICROPHONE_ID = "MicrophoneId";
        private const string SETTINGS_MICROPHONE_NAME = "MicrophoneName";
        private const string SETTINGS_PUSH_TO_TALK = "UsePushToTalk";
        /// <summary>
        /// The volume keys double as the exposed parameter names on the mixers, since each handler
        /// passes the same string to SetFloat and to PlayerPrefs; renaming one side breaks the
        /// other. Volume entries are stored in decibels.
        /// </summary>
        private const string SETTINGS_MASTER_VOLUME = "MasterVolume";
        private const string SETTINGS_VOICE_VOLUME = "VoiceVolume";
        private const string SETTINGS_SPATIAL_VOLUME = "SpatialVolume";
        private const string SETTINGS_NONSPATIAL_VOLUME = "NonSpatialVolume";
        private const string SETTINGS_AMBIENT_VOLUME = "AmbientVolume";
        private const string SETTINGS_SFX_VOLUME = "SFXVolume";
        private const string SETTINGS_MUSIC_VOLUME = "MusicVolume";
        private const string SETTINGS_UI_VOLUME = "UXVolume";
        /// <summary>
        /// The key keeps its old name "RenderDistance"; it stores render scale as an integer
        /// percent, for example 0.75 is stored as 75.
        /// </summary>
        private const string SETTINGS_RENDER_SCALE = "RenderDistance";

        void Awake()
        {
            
        }

        void Start()
        {            
            // The asset must be resolved before LoadPlayerSettings, because LoadVideoSettings
            // applies the saved scale to it. The quality level's pipeline is tried first, then the
            // global one.
            urpAsset = QualitySettings.renderPipeline as UniversalRenderPipelineAsset;

            if (urpAsset == null)
            {
                urpAsset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            }

            // Loading runs before AddListener, so assigning slider values during load does not
            // call the volume handlers and nothing is written back.
            LoadPlayerSettings();
            AddListener();
        }

        /// <summary>
        /// Limits the delayed routine to one completed run; if the object is deactivated before the
        /// routine finishes, Unity stops the coroutine, the flag stays false and the next OnEnable
        /// starts it again.
        /// </summary>
        bool delayedInitComplete = false;
        
        IEnumerator DelayedInitRoutine()
        {
            yield return null;     // Handle 1 frame delay for rig manager etc to init correctly
            
            // Opens the help page that matches the rig type. Passing the Inspector-assigned first
            // tab image to TabButton then makes that button non-interactable, marking it as the
            // selected tab.
            HelpButton();
            TabButton(PreviousButtonImage);
            
            delayedInitComplete = true;
        }


        private void OnDestroy()
        {
            RemoveListener();
        }

        private void OnEnable()
        {
            if (!delayedInitComplete) StartCoroutine(DelayedInitRoutine());
        }

        private void OnDisable()
        {
        }
        
        private void OnApplicationQuit()
        {
            if (urpAsset)
            {
                //Reset to default to stop back propagate to project build setting
                urpAsset.renderScale = 1;
            }
        }

        #region INIT

        /// <summary>
        /// Wires each UI control to its handler; the render buttons get lambdas that pass a signed
        /// step, so one handler serves both directions.
        /// </summary>
        private void AddListener()
        {
            masterVolumeSlider.onValueChanged.AddListener(OnMasterVolumeChanged);
            voiceVolumeSlider.onValueChanged.AddListener(OnVoiceVolumeChanged);
            spatialVolumeSlider.onValueChanged.AddListener(OnSpatialVolumeChanged);
            nonspatialVolumeSlider.onValueChanged.AddListener(OnNonSpatialVolumeChanged);
            ambientVolumeSlider.onValueChanged.AddListener(OnAmbientVolumeChanged);
            sfxVolumeSlider.onValueChanged.AddListener(OnSfxVolumeChanged);
            musicVolumeSlider.onValueChanged.AddListener(OnMusicVolumeChanged);
            uiVolumeSlider.onValueChanged.AddListener(OnUiVolumeChanged);
            
            pushToTalkToggle.onValueChanged.AddListener(OnPushToTalkToggleChanged);
            defaultVolumeButton.onClick.AddListener(OnDefaultVolumeButton);

            renderButtonHigher.onClick.AddListener(() => OnRenderScaleButton(scalingStep));
            renderButtonLower.onClick.AddListener(() => OnRenderScaleButton(-scalingStep));
        }

        /// <summary>
        /// Mirrors AddListener for the sliders, the toggle and the default button, and is called
        /// from OnDestroy.
        /// </summary>
        private void RemoveListener()
        {
            masterVolumeSlider.onValueChanged.RemoveListener(OnMasterVolumeChanged);
            voiceVolumeSlider.onValueChanged.RemoveListener(OnVoiceVolumeChanged);
            spatialVolumeSlider.onValueChanged.RemoveListener(OnSpatialVolumeChanged);
            nonspatialVolumeSlider.onValueChanged.RemoveListener(OnNonSpatialVolumeChanged);
            ambientVolumeSlider.onValueChanged.RemoveListener(OnAmbientVolumeChanged);
            sfxVolumeSlider.onValueChanged.RemoveListener(OnSfxVolumeChanged);
            musicVolumeSlider.onValueChanged.RemoveListener(OnMusicVolumeChanged);
            uiVolumeSlider.onValueChanged.RemoveListener(OnUiVolumeChanged);

            pushToTalkToggle.onValueChanged.RemoveListener(OnPushToTalkToggleChanged);
            defaultVolumeButton.onClick.RemoveListener(OnDefaultVolumeButton);
        }

        #endregion INIT
        
        
        #region AUDIO SETTINGS
        /// <summary>
        /// Picks the enumerator that matches the recorder's microphone type: Photon's platform
        /// enumerator for Photon mics, AudioInEnumerator otherwise. A new enumerator is created on
        /// each call, so every caller sees the devices present at that moment.
        /// </summary>
        private IEnumerable<DeviceInfo> GetMicrophoneDeviceInfos()
        {
            if (LocalRecorder.MicrophoneType == Recorder.MicType.Photon)
            {
                return Photon.Voice.Platform.CreateAudioInEnumerator(LocalRecorder.Logger);
            }
            else
            {
                return new AudioInEnumerator(LocalRecorder.Logger);
            }
        }

        private void PopulateAudioSettingsTab()
        {
            // Tears down the previous list first, so reopening the tab does not stack duplicate
            // toggles.
            foreach (var toggleObj in AllMicToggleObjs)
            {
                Destroy(toggleObj.gameObject);
            }
            AllMicToggleObjs.Clear();

            var currentMicName = PlayerPrefs.GetString(SETTINGS_MICROPHONE_NAME, string.Empty);

            if (LocalRecorder == null)
            {
                Debug.LogError("No recorder found");
                return;
            }

            foreach (var device in GetMicrophoneDeviceInfos())
            {
                var toggleObj = Instantiate(MicTogglePrefabObj, AudioSettingsTabObj.transform);
                // SetParent keeps the world transform by default, which can change the local
                // scale, so the scale is reset to one afterward.
                toggleObj.transform.SetParent(MicToggleParentObj.transform);
                toggleObj.transform.localScale = Vector3.one;

                toggleObj.GetComponentInChildren<TMP_Text>().text = device.Name;
                var toggle = toggleObj.GetComponent<Toggle>();
                toggle.group = MicToggleParentObj.GetComponent<ToggleGroup>();
                // isOn is set before the listener is added, so marking the saved microphone does
                // not call OnMicToggleValueChanged and save it again. Only the toggle whose label
                // equals the saved name starts on.
                toggle.isOn = currentMicName == device.Name;
                // Each lambda captures its own toggle, so the handler knows which device was
                // picked.
                toggle.onValueChanged.AddListener((bool _) => OnMicToggleValueChanged(toggle));

                AllMicToggleObjs.Add(toggleObj);
            }

            // Make sure the final state of our selection syncs with what we have for a local recorder just in case they are not the same
            LoadMicrophoneSettings();
        }

        private void OnMicToggleValueChanged(Toggle toggle)
        {
            // Only the toggle that turns on acts; when the ToggleGroup switches the old one off it
            // fires false, which is ignored.
            if (toggle.isOn)
            {
                if (LocalRecorder != null)
                {
                    // If the device has disappeared since the list was built, no name matches and
                    // nothing is saved or switched.
                    foreach (var device in GetMicrophoneDeviceInfos())
                    {
                        // The device is found by comparing names with the toggle's label, so two
                        // devices with the same name resolve to the first one enumerated.
                        if (device.Name == toggle.GetComponentInChildren<TextMeshProUGUI>().text)
                        {
                            // Saving and then reloading sends the switch through the same name
                            // lookup that Start uses.
                            SaveMicrophoneSettings(device.Name, device.IDInt);
                            // Apply the change immediately
                            LoadMicrophoneSettings();
                            return;
                        }
                    }
                }
                else
                {
                    Debug.LogWarning("Could no find local player object!");
                }
            }
        }

        private void SaveMicrophoneSettings(string micName, int micID)
        {
            PlayerPrefs.SetString(SETTINGS_MICROPHONE_NAME, micName);
            PlayerPrefs.SetInt(SETTINGS_MICROPHONE_ID, micID);
            PlayerPrefs.Save();
        }

        private void LoadMicrophoneSettings()
        {
            // Matching is by name only; if nothing is saved or no current device has that name,
            // the recorder keeps its current device.
            var currentMicName = PlayerPrefs.GetString(SETTINGS_MICROPHONE_NAME, string.Empty);

            if (LocalRecorder != null)
            {
                foreach (var device in GetMicrophoneDeviceInfos())
                {
                    if (device.Name == currentMicName)
                    {
                        AssignActiveMicrophone(device);
                        return;
                    }
                }
            }
        }

        private void AssignActiveMicrophone(DeviceInfo deviceInfo)
        {
            Debug.Log("Switching microphone to: " + deviceInfo.Name);
            LocalRecorder.MicrophoneDevice = deviceInfo;
        }

        private void LoadVoiceChatSettings()
        {
            // The previous value is kept so UsePushToTalkChanged fires only when loading actually
            // changes the setting; a missing key means push-to-talk is off.
            var oldUsePushToTalkValue = UsePushToTalk;
            var canTogglePushToTalk = true;

            pushToTalkToggle.interactable = canTogglePushToTalk;

            if (PlayerPrefs.HasKey(SETTINGS_PUSH_TO_TALK))
            {
                UsePushToTalk = PlayerPrefs.GetInt(SETTINGS_PUSH_TO_TALK) == 1;
            }
            else
            {
                UsePushToTalk = false;
            }

            if (UsePushToTalk != oldUsePushToTalkValue)
            {
                UsePushToTalkChanged?.Invoke();
            }

            // SetIsOnWithoutNotify keeps this load from calling OnPushToTalkToggleChanged, which
            // would save and fire the event again.
            pushToTalkToggle.SetIsOnWithoutNotify(UsePushToTalk);
        }

        private void SaveVoiceChatSettings()
        {
            // Stored as 1 for on and 0 for off, matching the == 1 check on load.
            PlayerPrefs.SetInt(SETTINGS_PUSH_TO_TALK, UsePushToTalk ? 1 : 0);
        }

        private void OnPushToTalkToggleChanged(bool on)
        {
            // Raises the event every time, even when the value matches the previous one.
            UsePushToTalk = on;
            SaveVoiceChatSettings();

            UsePushToTalkChanged?.Invoke();
        }

        public void OnMasterVolumeChanged(float volume)
        {
            // The slider value is linear, while the mixer and PlayerPrefs get decibels; for
            // example, a slider value of 0.5 is applied and saved as about -6.02 dB. The other
            // volume handlers follow the same steps with their own mixer group and key.
            float vol = ConvertToDB(volume);
            masterMixer.audioMixer.SetFloat(SETTINGS_MASTER_VOLUME, vol);
            SaveVolumeSettings(SETTINGS_MASTER_VOLUME, vol);
            
            volumeTooltip = vol.ToString();
        }

        public void OnVoiceVolumeChanged(float volume)
        {
            float vol = ConvertToDB(volume);
            voiceMixer.audioMixer.SetFloat(SETTINGS_VOICE_VOLUME, vol);
            SaveVolumeSettings(SETTINGS_VOICE_VOLUME, vol);
            
            volumeTooltip = vol.ToString();
        }

        public void OnSpatialVolumeChanged(float volume)
        {
            float vol = ConvertToDB(volume);
            spatialMixer.audioMixer.SetFloat(SETTINGS_SPATIAL_VOLUME, vol);
            SaveVolumeSettings(SETTINGS_SPATIAL_VOLUME, vol);
            
            volumeTooltip = vol.ToString();
        }

        public void OnNonSpatialVolumeChanged(float volume)
        {
            float vol = ConvertToDB(volume);
            nonspatialMixer.audioMixer.SetFloat(SETTINGS_NONSPATIAL_VOLUME, vol);
            SaveVolumeSettings(SETTINGS_NONSPATIAL_VOLUME, vol);
            
            volumeTooltip = vol.ToString();
        }

        public void OnAmbientVolumeChanged(float volume)
        {
            float vol = ConvertToDB(volume);
            ambientMixer.audioMixer.SetFloat(SETTINGS_AMBIENT_VOLUME, vol);
            SaveVolumeSettings(SETTINGS_AMBIENT_VOLUME, vol);
            
            volumeTooltip = vol.ToString();
        }

        public void OnSfxVolumeChanged(float volume)
        {
            float vol = ConvertToDB(volume);
            sfxMixer.audioMixer.SetFloat(SETTINGS_SFX_VOLUME, vol);
            SaveVolumeSettings(SETTINGS_SFX_VOLUME, vol);
            
            volumeTooltip = vol.ToString();
        }

        public void OnMusicVolumeChanged(float volume)
        {
            float vol = ConvertToDB(volume);
            musicMixer.audioMixer.SetFloat(SETTINGS_MUSIC_VOLUME, vol);
            SaveVolumeSettings(SETTINGS_MUSIC_VOLUME, vol);
            
            volumeTooltip = vol.ToString();
        }
        
        public void OnUiVolumeChanged(float volume)
        {
            float vol = ConvertToDB(volume);
            uiMixer.audioMixer.SetFloat(SETTINGS_UI_VOLUME, vol);
            SaveVolumeSettings(SETTINGS_UI_VOLUME, vol);
            
            volumeTooltip = vol.ToString();
        }
        
        //Log10(x)*20 if x = multiplication like 0.25
        private float ConvertToDB(float volume)
        {
            // Computes 20 times log10 of the linear gain: 1 gives 0 dB and 0.1 gives -20 dB.
            return Mathf.Log10(volume) * 20;
        }
        
        //Math.Pow(x, y) 10 = x if y = db value
        private float ConvertFromDB(float volume)
        {
            // Inverse of ConvertToDB: -20 dB gives 0.1 and 0 dB gives 1, so a saved dB value maps
            // back to the slider position it came from.
            return Mathf.Pow(10, volume/20);
        }

        private void OnDefaultVolumeButton()
        {
            //update sliders silently no invoking
            OnMasterVolumeChanged(masterVolumeDefault);
            // The handler applies and saves the default first; the silent set then moves the
            // slider without firing that handler a second time.
            masterVolumeSlider.SetValueWithoutNotify(masterVolumeDefault);
            
            OnVoiceVolumeChanged(voiceVolumeDefault);
            voiceVolumeSlider.SetValueWithoutNotify(voiceVolumeDefault);
            
            OnSpatialVolumeChanged(spatialVolumeDefault);
            spatialVolumeSlider.SetValueWithoutNotify(spatialVolumeDefault);
            
            OnNonSpatialVolumeChanged(nonspatialVolumeDefault);
            nonspatialVolumeSlider.SetValueWithoutNotify(nonspatialVolumeDefault);
            
            OnAmbientVolumeChanged(ambientVolumeDefault);
            ambientVolumeSlider.SetValueWithoutNotify(ambientVolumeDefault);
            
            OnSfxVolumeChanged(sfxVolumeDefault);
            sfxVolumeSlider.SetValueWithoutNotify(sfxVolumeDefault);
            
            OnMusicVolumeChanged(musicVolumeDefault);
            musicVolumeSlider.SetValueWithoutNotify(musicVolumeDefault);
            
            OnUiVolumeChanged(uiVolumeDefault);
            uiVolumeSlider.SetValueWithoutNotify(uiVolumeDefault);
        }
        

        /// <summary>
        /// Writes and flushes at once, so dragging a slider saves on every value change.
        /// </summary>
        private void SaveVolumeSettings(string mixerSaveString, float volume)
        {
            PlayerPrefs.SetFloat(mixerSaveString, volume);
            PlayerPrefs.Save();
        }
        
        public void LoadVolumeSettings()
        { 
            // Saved values are already in dB, while the defaults are linear and converted here, so
            // both branches yield dB. For example, a master default of 1 becomes 0 dB when nothing
            // is saved.
            float masterVol = PlayerPrefs.HasKey(SETTINGS_MASTER_VOLUME) ? PlayerPrefs.GetFloat(SETTINGS_MASTER_VOLUME, 0f) : ConvertToDB(masterVolumeDefault);
            float voiceVol = PlayerPrefs.HasKey(SETTINGS_VOICE_VOLUME) ? PlayerPrefs.GetFloat(SETTINGS_VOICE_VOLUME, 0f) : ConvertToDB(voiceVolumeDefault);
            float spatialVol = PlayerPrefs.HasKey(SETTINGS_SPATIAL_VOLUME) ? PlayerPrefs.GetFloat(SETTINGS_SPATIAL_VOLUME, 0f) : ConvertToDB(spatialVolumeDefault);
            float nonspatialVol = PlayerPrefs.HasKey(SETTINGS_NONSPATIAL_VOLUME) ? PlayerPrefs.GetFloat(SETTINGS_NONSPATIAL_VOLUME, 0f) : ConvertToDB(nonspatialVolumeDefault);
            float ambientVol = PlayerPrefs.HasKey(SETTINGS_AMBIENT_VOLUME) ? PlayerPrefs.GetFloat(SETTINGS_AMBIENT_VOLUME, 0f) : ConvertToDB(ambientVolumeDefault);
            float sfxVol = PlayerPrefs.HasKey(SETTINGS_SFX_VOLUME) ? PlayerPrefs.GetFloat(SETTINGS_SFX_VOLUME, 0f) : ConvertToDB(sfxVolumeDefault);
            float musicVol = PlayerPrefs.HasKey(SETTINGS_MUSIC_VOLUME) ? PlayerPrefs.GetFloat(SETTINGS_MUSIC_VOLUME, 0f) : ConvertToDB(musicVolumeDefault);
            float uiVol = PlayerPrefs.HasKey(SETTINGS_UI_VOLUME) ? PlayerPrefs.GetFloat(SETTINGS_UI_VOLUME, 0f) : ConvertToDB(uiVolumeDefault);
            
            // set the values and db values
            masterMixer.audioMixer.SetFloat(SETTINGS_MASTER_VOLUME, masterVol);
            // Assigning slider.value fires onValueChanged. During Start no handler is attached
            // yet. If this public method is called later, the handlers run and save each value
            // again; the round trip through ConvertFromDB and ConvertToDB gives back about the
            // same dB.
            masterVolumeSlider.value = ConvertFromDB(masterVol);

            voiceMixer.audioMixer.SetFloat(SETTINGS_VOICE_VOLUME, voiceVol);
            voiceVolumeSlider.value = ConvertFromDB(voiceVol);
            
            spatialMixer.audioMixer.SetFloat(SETTINGS_SPATIAL_VOLUME, spatialVol);
            spatialVolumeSlider.value = ConvertFromDB(spatialVol);
            
            nonspatialMixer.audioMixer.SetFloat(SETTINGS_NONSPATIAL_VOLUME, nonspatialVol);
            nonspatialVolumeSlider.value = ConvertFromDB(nonspatialVol);
            
            ambientMixer.audioMixer.SetFloat(SETTINGS_AMBIENT_VOLUME, ambientVol);
            ambientVolumeSlider.value = ConvertFromDB(ambientVol);
            
            sfxMixer.audioMixer.SetFloat(SETTINGS_SFX_VOLUME, sfxVol);
            sfxVolumeSlider.value = ConvertFromDB(sfxVol);

            musicMixer.audioMixer.SetFloat(SETTINGS_MUSIC_VOLUME, musicVol);
            musicVolumeSlider.value = ConvertFromDB(musicVol);
            
            uiMixer.audioMixer.SetFloat(SETTINGS_UI_VOLUME, uiVol);
            uiVolumeSlider.value = ConvertFromDB(uiVol);
        }

        /// <summary>
        /// Called from Start before AddListener; the microphone step changes nothing unless a saved
        /// name matches a current device.
        /// </summary>
        public void LoadPlayerSettings()
        {
            LoadMicrophoneSettings();
            LoadVolumeSettings();
            LoadVoiceChatSettings();
            LoadVideoSettings();
        }

        #endregion

        #region VIDEO SETTINGS

        public void OnRenderScaleButton(float difference)
        {
            // Adds the signed step, then clamps to 0.5 to 2. For example, from 1.0 three presses
            // up give 1.15, shown and saved as 115; at 2.0 a further press up leaves the scale at
            // 2.
            renderScaling += difference;
            
            if (renderScaling > 2f)
            {
                renderScaling = 2f;
            }
            else if (renderScaling < 0.5f)
            {
                renderScaling = 0.5f;
            } 
            
            if(urpAsset != null)
            {
                urpAsset.renderScale = renderScaling;
            }

            if (renderScalingText)
            {
                renderScalingText.text = Mathf.RoundToInt(renderScaling * 100f).ToString() + "%";
            }
            
            SaveVideoSettings(renderScaling);
        }

        private void SaveVideoSettings(float renderScaling)
        {
            // Stored as a rounded integer percent, so float drift from repeated steps is rounded
            // away before saving.
            PlayerPrefs.SetInt(SETTINGS_RENDER_SCALE, Mathf.RoundToInt(renderScaling * 100f));
            PlayerPrefs.Save();
        }

        private void LoadVideoSettings()
        { 
            // A missing key means 100 percent. The loaded percent is applied as it is; the 0.5 to
            // 2 clamp only takes effect on the next button press.
            int renderScalePercent = PlayerPrefs.HasKey(SETTINGS_RENDER_SCALE) ? PlayerPrefs.GetInt(SETTINGS_RENDER_SCALE, 0) : 100 ;
            
            if (urpAsset != null)
            {
                urpAsset.renderScale = renderScalePercent / 100f;
                // renderScaling is read back from the asset, so later steps start from the value
                // the asset actually holds.
                renderScaling = urpAsset.renderScale;
            }
            else
            {
                renderScaling = renderScalePercent / 100f;
            }

            if (renderScalingText)
            {
                renderScalingText.text = Mathf.RoundToInt(renderScalePercent).ToString() + "%";
            }
        }

        #endregion VIDEO SETTINGS

        #region DEBUG Tab

        /// <summary>
        /// Has the shape of a Unity log-message callback. Errors and exceptions are appended in
        /// red, warnings in yellow, and other types, such as Log and Assert, without colour. Each
        /// entry ends with a newline, and the text keeps growing.
        /// </summary>
        private void HandleLog(string logString, string stackTrace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception)
            {
                DebugText.text += "<color=red>" + logString + "</color>\n";
            }
            else if (type == LogType.Warning)
            {
                DebugText.text += "<color=yellow>" + logString + "</color>\n";
            }
            else
            {
                DebugText.text += logString + "\n";
            }
        }

        #endregion DEBUG Tab

        
        #region TabUIElements

        /// <summary>
        /// Re-enables the previously selected tab button, disables the new one so it reads as
        /// selected, and records the new image. If no previous image is set, nothing is disabled
        /// and the new image is only recorded.
        /// </summary>
        public void TabButton(Image ButtonImage)
        {
            if (PreviousButtonImage != null)
            {
                //Reset last selected tab button sprite and interactability
                PreviousButtonImage.GetComponent<Button>().interactable = true;
                button = ButtonImage.GetComponent<Button>();
                button.interactable = false;
            }

            PreviousButtonImage = ButtonImage;
        }

        /// <summary>
        /// Hides all seven content objects and then shows the requested one, so exactly one is
        /// visible when the requested object is among them.
        /// </summary>
        private void ShowTabObjects(GameObject Obj)
        {
            //Hide All Tabs
            GeneralSettingsTabObj.SetActive(false);
            AudioSettingsTabObj.SetActive(false);
            VideoSettingsTabObj.SetActive(false);
            DebugTabObj.SetActive(false);
            HelpDesktop.SetActive(false);
            HelpVR.SetActive(false);
            HelpMobile.SetActive(false);

            //Show selected tab content
            Obj.SetActive(true);
        }

        public void GeneralSettingsButton()
        {
            ShowTabObjects(GeneralSettingsTabObj);
        }

        public void AudioSettingsTabButton()
        {
            ShowTabObjects(AudioSettingsTabObj);
            // The tab is shown before it is populated, and the microphone list is rebuilt on every
            // opening, so newly connected devices appear.
            PopulateAudioSettingsTab();
        }

        public void VideoSettingsButton()
        {
            ShowTabObjects(VideoSettingsTabObj);
        }

        public void DebugTabButton()
        {
            ShowTabObjects(DebugTabObj);
        }

        public void HelpButton()
        {
            SpacesPlayerRigType currentRigType;

            // Without a rig manager, the desktop help is shown; a rig type other than the three
            // handled leaves the current tab visible.
            if (SpacesRigManager.Instance == null)
            {
                currentRigType = SpacesPlayerRigType.Desktop;
            }
            else
            {
                currentRigType = SpacesRigManager.Instance.CurrentRigType;
            }

            if (currentRigType == SpacesPlayerRigType.Desktop)
            {
                ShowTabObjects(HelpDesktop);
            }
            else if (currentRigType == SpacesPlayerRigType.VR)
            {
                ShowTabObjects(HelpVR);
            }
            else if (currentRigType == SpacesPlayerRigType.Mobile)
            {
                ShowTabObjects(HelpMobile);
            }
        }
        #endregion
    }
}
