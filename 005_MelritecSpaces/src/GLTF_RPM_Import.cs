/*
 * Loads a glTF binary avatar from a fixed web address with glTFast when the component starts.
 * Start creates a separate loader object with a GltfAsset, sets import settings (no animation,
 * mipmaps, unique original node names) and awaits the load. A second route downloads the bytes
 * with UnityWebRequest, polling every 50 ms, then parses them with GltfImport and instantiates the
 * main scene under a new Avatar child of this object.
 */
using System;
using System.Threading.Tasks;
using GLTFast;

using UnityEngine;
using UnityEngine.Networking;




using Debug = UnityEngine.Debug;

public class GLTF_RPM_Import : MonoBehaviour
{
    private const string testURL = "https://avatars.example/test-avatar.glb";  
   
    void Start()
    {
        LoadTestAvatar();
    }

    private async void LoadTestAvatar()
    {
        var gltfGameObject = new GameObject("glTF Loader");
        var gltfAsset = gltfGameObject.AddComponent<GltfAsset>();
        // Turned off so the asset loads only through the explicit Load call below, with these
        // settings applied first.
        gltfAsset.LoadOnStartup = false;

        var importSettings = new ImportSettings
        {
            AnimationMethod = AnimationMethod.None,
            GenerateMipMaps = true,
            NodeNameMethod = NameImportMethod.OriginalUnique
        };

        gltfAsset.ImportSettings = importSettings;

        var loadResult = await gltfAsset.Load(testURL);

    }




    private async void LoadGltfBinaryFromWeb() 
    {
        var www = UnityWebRequest.Get(testURL);
        www.SendWebRequest();
        while (!www.isDone)
        {
            await Task.Delay(50);
        }
        

        var data = www.downloadHandler.data;

        var gltf = new GltfImport();
        var success = await gltf.LoadGltfBinary(data, new Uri(testURL));
       
          
      
        GameObject avatar = new GameObject("Avatar");
        avatar.transform.parent = transform;

        if (success)
        {

            await gltf.InstantiateMainSceneAsync(avatar.transform);
        }
       
       


       
      
    }
}
