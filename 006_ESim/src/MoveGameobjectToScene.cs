/*
 * In a Spaces scene, polls by name for a GameObject until one exists, then moves it into the scene
 * with the configured name.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

public class MoveGameobjectToScene : MonoBehaviour
{
    [SerializeField]
    private SpacesPortHelper _spacesPortHelper;
    [SerializeField]
    private string _gameobjectName;
    [SerializeField]
    private string _sceneName;
    [SerializeField]
    private float _checkFrequencyInSeconds = 0.5f;

    // Start is called before the first frame update
    IEnumerator Start()
    {
        if(!_spacesPortHelper.IsSpacesScene)
            yield break;

        yield return CheckForObject();
    }

    IEnumerator CheckForObject(){
        GameObject obj = null;
        while(obj == null){
            // The wait is the reciprocal of the setting, so the default 0.5 means one search every
            // 2 seconds. The first search happens only after one full wait.
            yield return new WaitForSeconds(1 / _checkFrequencyInSeconds);
            obj = GameObject.Find(_gameobjectName);
        }
        Debug.Log("Found GO " + _gameobjectName + "! Moving to scene: "+_sceneName);
        SceneManager.MoveGameObjectToScene(obj, SceneManager.GetSceneByName(_sceneName));
        
    }
}
