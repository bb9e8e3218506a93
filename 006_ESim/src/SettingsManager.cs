/*
 * Holds four volume levels, the render scale and three flight controller values. It persists them
 * in PlayerPrefs and pushes them into an AudioMixer, a URP asset and a desktop flight controller.
 * Start loads the saved values when the marker key exists; otherwise it resets to defaults, which
 * saves them and writes the marker, and then it applies everything. Each Increase, Reduce or
 * Change method adjusts one value within its limit, stores only that key and applies it at once.
 * The Get methods format the values for display labels.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering.Universal;

public class SettingsManager : MonoBehaviour
{
    /// <summary>
    /// The volume fields hold levels on a 0 to 160 scale, not decibels; the mixer receives the
    /// converted value.
    /// </summary>
    private float masterVolume;
    private float backgroundVolume;
    private float foregroundVolume;
    private float voiceVolume;
    private float renderScale;
    private float flightSpeed;
    private float flightBreaking;
    private float flightAcceleration;


    [Tooltip("The URP asset to change the render scaling on")]
    public UniversalRenderPipelineAsset urpAsset;
    [SerializeField]
    Melritec.Spaces.PlayerMovement.DesktopFlightController flightCameraController;
    [SerializeField] AudioMixer mixer;

    /// <summary>
    /// This class is serialized, so values set in the inspector replace these initializers.
    /// </summary>
    [System.Serializable]
    private class DefaultSettings
    {
        public float masterVolume = 100;
        public float backgroundVolume = 100;
        public float foregroundVolume = 100;
        public float voiceVolume = 100;
        public float renderScale = 1f; 
        public float flightSpeed = 0.80f;
        public float flightBreaking = -1f;
        public float flightAcceleration = 3f;
    }
    [SerializeField]
    private DefaultSettings defaultSettings;

    void Start(){
        // The marker is written only by SaveAllSettings, so a first run without saved settings
        // goes through ResetToDefault.
        if(PlayerPrefs.HasKey("NewSettingsSaved"))
            LoadSettings();
        else
            ResetToDefault();

        ApplySettings();
    }

    void LoadSettings(){
        // GetFloat returns 0 for a missing key; render scale is the one value forced back to 1
        // when it reads 0.
        masterVolume = PlayerPrefs.GetFloat("masterVolume");
        backgroundVolume = PlayerPrefs.GetFloat("backgroundVolume");
        foregroundVolume = PlayerPrefs.GetFloat("foregroundVolume");
        voiceVolume = PlayerPrefs.GetFloat("voiceVolume");
        renderScale = PlayerPrefs.GetFloat("renderScale");
        flightSpeed = PlayerPrefs.GetFloat("flightSpeed");
        flightBreaking = PlayerPrefs.GetFloat("flightBreaking");
        flightAcceleration = PlayerPrefs.GetFloat("flightAcceleration");
        if(renderScale == 0)
            renderScale = 1f;
    }

    /// <summary>
    /// Writes every value plus the marker key that Start checks when choosing between loading and
    /// resetting.
    /// </summary>
    void SaveAllSettings(){
        PlayerPrefs.SetString("NewSettingsSaved", "Save file generated or updated");
        PlayerPrefs.SetFloat("masterVolume", masterVolume);
        PlayerPrefs.SetFloat("backgroundVolume", backgroundVolume);
        PlayerPrefs.SetFloat("foregroundVolume", foregroundVolume);
        PlayerPrefs.SetFloat("voiceVolume", voiceVolume);
        PlayerPrefs.SetFloat("renderScale", renderScale);
        PlayerPrefs.SetFloat("flightSpeed", flightSpeed);
        PlayerPrefs.SetFloat("flightBreaking", flightBreaking);
        PlayerPrefs.SetFloat("flightAcceleration", flightAcceleration);
    }

    public void ResetToDefault(){
        masterVolume = defaultSettings.masterVolume;
        backgroundVolume = defaultSettings.backgroundVolume;
        foregroundVolume = defaultSettings.foregroundVolume;
        voiceVolume = defaultSettings.voiceVolume;
        renderScale = defaultSettings.renderScale;
        flightSpeed = defaultSettings.flightSpeed;
        flightBreaking = defaultSettings.flightBreaking;
        flightAcceleration = defaultSettings.flightAcceleration;
        // Saves before applying, so the defaults also become the stored values.
        SaveAllSettings();
        ApplySettings();
    }

    void ApplySettings(){
        // Maps a level to decibels as 80 * log10(level / 10) - 80. A level of 100 gives 0 dB, 10
        // gives -80 dB and 160 about +16 dB. A level of 0 takes the -80 floor instead, since Log10
        // of 0 is negative infinity.
        if(masterVolume > 0)
            mixer.SetFloat("MasterVolume", 80 * Mathf.Log10(masterVolume/10)-80);
        else
            mixer.SetFloat("MasterVolume", -80);
        if(foregroundVolume > 0)
            mixer.SetFloat("ForegroundVolume", 80 * Mathf.Log10(foregroundVolume/10)-80);
        else
            mixer.SetFloat("ForegroundVolume", -80);
        if(backgroundVolume > 0)
            mixer.SetFloat("BackgroundVolume", 80 * Mathf.Log10(backgroundVolume/10)-80);
        else
            mixer.SetFloat("BackgroundVolume", -80);
        if(voiceVolume > 0)
            mixer.SetFloat("VoiceVolume", 80 * Mathf.Log10(voiceVolume/10)-80);
        else
            mixer.SetFloat("VoiceVolume", -80);
        // An unset render pipeline asset or flight controller is skipped here.
        if(urpAsset != null)
            urpAsset.renderScale = renderScale;
        if(flightCameraController != null){
            flightCameraController.moveSpeed = flightSpeed;
            flightCameraController.smoothStop = flightBreaking;
            flightCameraController.smoothStart = flightAcceleration;
        }
    }

    public void IncreaseMasterVolume(float add){
        // A step that would reach 160 is dropped entirely rather than clamped, so adding 10 to 150
        // leaves 150.
        if(masterVolume + add < 160)
            masterVolume += add;
        // Only this key is written; the marker key is left to SaveAllSettings.
        PlayerPrefs.SetFloat("masterVolume", masterVolume);
        if(masterVolume > 0)
            mixer.SetFloat("MasterVolume", 80 * Mathf.Log10(masterVolume/10)-80);
        else
            mixer.SetFloat("MasterVolume", -80);  
    }

    public void ReduceMasterVolume(float subtract){
        // Unlike Increase, a step past zero clamps to 0, which the mixer then sets to -80 dB.
        if(masterVolume - subtract > 0)
            masterVolume -= subtract;
        else
            masterVolume = 0;
        PlayerPrefs.SetFloat("masterVolume", masterVolume);
        if(masterVolume > 0)
            mixer.SetFloat("MasterVolume", 80 * Mathf.Log10(masterVolume/10)-80);
        else
            mixer.SetFloat("MasterVolume", -80);  
    }

    public void IncreaseBackgroundVolume(float add){
        // Uses the same 160 limit and decibel mapping as the master volume, on the background
        // mixer parameter.
        if(backgroundVolume + add < 160)
            backgroundVolume += add;
        PlayerPrefs.SetFloat("backgroundVolume", backgroundVolume);
        if(backgroundVolume > 0)
            mixer.SetFloat("BackgroundVolume", 80 * Mathf.Log10(backgroundVolume/10)-80);
        else
            mixer.SetFloat("BackgroundVolume", -80);  
    }

    public void ReduceBackgroundVolume(float subtract){
        if(backgroundVolume - subtract > 0)
            backgroundVolume -= subtract;
        else
            backgroundVolume = 0;
        PlayerPrefs.SetFloat("backgroundVolume", backgroundVolume);
        if(backgroundVolume > 0)
            mixer.SetFloat("BackgroundVolume", 80 * Mathf.Log10(backgroundVolume/10)-80);
        else
            mixer.SetFloat("BackgroundVolume", -80);  
    }

    public void IncreaseForegroundVolume(float add){
        if(foregroundVolume + add < 160)
            foregroundVolume += add;
        PlayerPrefs.SetFloat("foregroundVolume", foregroundVolume);
        if(foregroundVolume > 0)
            mixer.SetFloat("ForegroundVolume", 80 * Mathf.Log10(foregroundVolume/10)-80);
        else
            mixer.SetFloat("ForegroundVolume", -80);  
    }

    public void ReduceForegroundVolume(float subtract){
        if(foregroundVolume - subtract > 0)
            foregroundVolume -= subtract;
        else
            foregroundVolume = 0;
        PlayerPrefs.SetFloat("foregroundVolume", foregroundVolume);
        if(foregroundVolume > 0)
            mixer.SetFloat("ForegroundVolume", 80 * Mathf.Log10(foregroundVolume/10)-80);
        else
            mixer.SetFloat("ForegroundVolume", -80);  
    }

   public void IncreaseVoiceVolume(float add){
        if(voiceVolume + add < 160)
            voiceVolume += add;
        PlayerPrefs.SetFloat("voiceVolume", voiceVolume);
        if(voiceVolume > 0)
            mixer.SetFloat("VoiceVolume", 80 * Mathf.Log10(voiceVolume/10)-80);
        else
            mixer.SetFloat("VoiceVolume", -80);  
    }

    public void ReduceVoiceVolume(float subtract){
        if(voiceVolume - subtract > 0)
            voiceVolume -= subtract;
        else
            voiceVolume = 0;
        PlayerPrefs.SetFloat("voiceVolume", voiceVolume);
        if(voiceVolume > 0)
            mixer.SetFloat("VoiceVolume", 80 * Mathf.Log10(voiceVolume/10)-80);
        else
            mixer.SetFloat("VoiceVolume", -80);  
    }
    public void ChangeRenderScaling(float difference){
        // Clamped to the range 0.1 to 2, so 1.9 plus 0.2 gives 2.
        renderScale += difference;
        if(renderScale > 2f)
            renderScale = 2f;
        else if(renderScale < 0.1f)
            renderScale = 0.1f;
        urpAsset.renderScale = renderScale;
        PlayerPrefs.SetFloat("renderScale", renderScale);
    }

    public void ChangeFlightSpeed(float difference){
        // Clamped to the range 0.05 to 5.
        flightSpeed += difference;
        if(flightSpeed > 5f)
            flightSpeed = 5f;
        else if(flightSpeed < 0.05f)
            flightSpeed = 0.05f;
        // Applied to the controller and stored immediately, without going through ApplySettings.
        flightCameraController.moveSpeed = flightSpeed;
        PlayerPrefs.SetFloat("flightSpeed", flightSpeed);
    }

    public void ChangeFlightBreaking(float difference){
        // Braking is stored as a negative value between -10 and -0.05, so a positive step moves it
        // toward zero: -1 plus 0.5 gives -0.5.
        flightBreaking += difference;
        if(flightBreaking < -10f)
            flightBreaking = -10f;
        else if(flightBreaking > -0.05f)
            flightBreaking = -0.05f;
        flightCameraController.smoothStop = flightBreaking;
        PlayerPrefs.SetFloat("flightBreaking", flightBreaking);
    }

    public void ChangeFlightAcceleration(float difference){
        flightAcceleration += difference;
        // Clamped to the range 0.05 to 10.
        if(flightAcceleration > 10f)
            flightAcceleration = 10f;
        else if(flightAcceleration < 0.05f)
            flightAcceleration = 0.05f;
        flightCameraController.smoothStart = flightAcceleration;
        PlayerPrefs.SetFloat("flightAcceleration", flightAcceleration);
    }
    public string GetMasterVolume(){
        // The quoted % is a literal, and the value rounds to a whole number, so 79.6 shows as 80
        // %.
        return masterVolume.ToString("0 \'%\'");
    }

    public string GetBackgroundVolume(){
        return backgroundVolume.ToString("0 \'%\'");
    }

    public string GetForegroundVolume(){
        return foregroundVolume.ToString("0 \'%\'");
    }

    public string GetVoiceVolume(){
        return voiceVolume.ToString("0 \'%\'");
    }

    public string GetRenderScale(){
        // Shows one decimal, so a scale of 1 appears as 1.0.
        return renderScale.ToString("0.0");
    }

    public string GetFlightSpeed(){
        return flightSpeed.ToString("0.00");
    }

    public string GetFlightBreaking(){
        // Negated for display, so the stored -1 default shows as 1.00 and a positive
        // ChangeFlightBreaking step lowers the shown value.
        return (-flightBreaking).ToString("0.00");
    }

    public string GetFlightAcceleration(){
        return flightAcceleration.ToString("0.00");
    }
}
