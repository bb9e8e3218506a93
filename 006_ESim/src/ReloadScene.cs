using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

public class ReloadScene : MonoBehaviour
{
    [SerializeField]
    private SpacesPortHelper _spacesPortHelper;
    private bool _isReloading = false;

    /// <summary>
    /// The flag is set only on the additive path, so a reload already in progress blocks repeats.
    /// The plain LoadScene path replaces the whole scene and needs no guard.
    /// </summary>
    public void reloadScene() { 
        if(_isReloading)
            return;
        if (_spacesPortHelper.IsSpacesScene){
            _isReloading = true;
            StartCoroutine(Reload());
            return;
        }
        // Default Scene Reloading. can include #  or $ needing Elly to load correctly 
        string sceneToLoad = SceneManager.GetActiveScene().name;
        SceneManager.LoadScene(sceneToLoad); 
    }


    // Reset Multiplayer Scene
    private IEnumerator Reload(){
        Scene activeScene = SceneManager.GetActiveScene();
        Debug.Log("Active Scene "+activeScene.name);
        // Loading the same scene additively keeps the old copy alive until the new one is active,
        // so the objects of both copies coexist for a short time.
        AsyncOperation asyncLoad = SceneManager.LoadSceneAsync(activeScene.name, LoadSceneMode.Additive);
        // Wait until the other copy of the scene has been loaded.
        while (!asyncLoad.isDone)
        {
            yield return null;
        }

        // Both copies share one name, so the new one is found by name and by not being the old
        // scene handle. If none matches, newScene ends up as the last scene in the list.
        Scene newScene = SceneManager.GetSceneAt(0);
        for (int c = 1; c < SceneManager.sceneCount; ++c)
        {
            newScene = SceneManager.GetSceneAt(c);
            if(newScene != activeScene && newScene.name == activeScene.name){
                Debug.Log("New Scene Found "+newScene.name);
                break;
            }
        }

        while(!newScene.isLoaded){
            yield return null;
        }

        // Set new active scene
        SceneManager.SetActiveScene(newScene);
        Debug.Log("New Scene Activated. Unloading old scene.");
        // Unload the previously active scene
        SceneManager.UnloadSceneAsync(activeScene);
        
    }
}
