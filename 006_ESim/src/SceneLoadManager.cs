/*
 * Keeps a single instance alive across scene loads and sets a static flag once any scene has been
 * unloaded, which SceneLoadBefore reports.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class SceneLoadManager : MonoBehaviour {
  public static SceneLoadManager instance;
  public static bool sceneLoadedBefore = false;
  void Awake() {
    if (instance == null) {
      instance = this;
      DontDestroyOnLoad(gameObject);
    } else if (instance != this) {
      Destroy(gameObject);
    }
    SceneManager.sceneUnloaded += OnSceneUnloaded;
  }

  private void OnSceneUnloaded(Scene scene) {
    sceneLoadedBefore = true;
  }

  public bool SceneLoadBefore() {
    return sceneLoadedBefore;
  }
}
