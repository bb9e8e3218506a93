using UnityEngine;

namespace Melritec.Spaces.Clara.TTS {
/// <summary>
/// Configuration for Clara TTS playback.
/// Makes the TTS SDK self-contained by managing its own configuration.
/// </summary>
[CreateAssetMenu(fileName = "ClaraTTSConfig", menuName = "Clara/TTS Configuration")]
public class ClaraTTSConfig : ScriptableObject {
  
  /// <summary>
  /// The Range attribute keeps this at 0 to 1 in the inspector; SetVolume clamps the value again
  /// when it is applied.
  /// </summary>
  [Header("Audio Playback")]
  [Tooltip("Volume for TTS playback (0.0 to 1.0)")]
  [SerializeField, Range(0f, 1f)]
  private float volume = 1.0f;
  
  [Header("Debug")]
  [SerializeField]
  private bool debugMode = false;
  
  /// <summary>Volume for TTS playback (0.0 to 1.0)</summary>
  public float Volume => volume;
  
  /// <summary>Whether debug mode is enabled</summary>
  public bool DebugMode => debugMode;
  
  /// <summary>Validates the configuration</summary>
  public bool Validate()
  {
    // Every configuration currently passes validation.
    return true;
  }
}
}
