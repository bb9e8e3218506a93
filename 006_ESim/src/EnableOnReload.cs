using UnityEngine;
/// <summary>
/// Enable or disbale the game object depending on `SceneLoadManager.instance.SceneLoadBefore()`
/// </summary>
public class EnableOnReload : MonoBehaviour {

    public bool activate = false;
    public void Start() {
        // Without a SceneLoadManager the object keeps its scene state.
        if(SceneLoadManager.instance == null) {
            return;
        }
        Debug.Log("SceneLoadedBefore is: " + SceneLoadManager.instance.SceneLoadBefore(), gameObject);
        // On the first load nothing changes. Only a reload forces the object's active state to
        // activate.
        if(SceneLoadManager.instance.SceneLoadBefore()) {
            gameObject.SetActive(activate);
        }
    }
}
