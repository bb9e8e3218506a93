/*
 * Compares Unity's JsonUtility with Json.NET on one WorkspaceObjectProperties instance holding a
 * nested sticky-note object. Start fills the object, serializes it both ways and logs both texts.
 * It then reads each text back with Json.NET and logs every public field by reflection. Last it
 * logs, field by field, whether the two round trips differ, which shows whether JsonUtility output
 * reads back like Json.NET output.
 */
using Newtonsoft.Json;
using UnityEngine;
using Melritec.Spaces;




public class JsonTest : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        WorkspaceObjectProperties props = new WorkspaceObjectProperties();

        props.name = "Test";

        props.type = WorkspaceObject.WorkspaceObjectType.MediaObject;
        props.position = new Vector3(1f, 2f, 3f);
        // The constructor stores the four components as given without normalizing, so distinct
        // values make each one easy to find in the logs.
        props.rotation = new Quaternion(0.1f, 0.2f, 0.3f, 0.4f);
        props.scale = new Vector3(4f, 5f, 6f);
        props.isInteractable = true;

        props.noteProperties = new StickyNoteProperties();
        props.noteProperties.text = "Hello World";

        Debug.Log("noteProperties == null ? " + (props.noteProperties == null).ToString());


        Debug.Log("--- JsonUtility ---");
        string json = JsonUtility.ToJson(props, true);
        Debug.Log(json);


        Debug.Log("--- JsonConvert ---");

        JsonSerializerSettings settings = new JsonSerializerSettings();
        // Vector3 and Quaternion expose properties of their own type, such as normalized, which
        // Json.NET would otherwise reject as a reference loop; Ignore skips them.
        settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
        settings.Formatting = Formatting.Indented;

        string json2 = JsonConvert.SerializeObject(props, settings);
        Debug.Log(json2);


        Debug.Log("--- Deserialize ---");
        WorkspaceObjectProperties props2 = JsonConvert.DeserializeObject<WorkspaceObjectProperties>(json2);

        // GetFields with no arguments lists only public fields, so properties and private state
        // are not logged.
        foreach (var field in props2.GetType().GetFields())
        {
            Debug.Log(field.Name + " = " + field.GetValue(props2));
        }

        foreach (var field in props2.noteProperties.GetType().GetFields())
        {
            Debug.Log("noteProperties." + field.Name + " = " + field.GetValue(props2.noteProperties));
        }
        

        Debug.Log("--- Deserialize from JsonUtiliy---");
        // Json.NET parses the JsonUtility text; any member JsonUtility left out or wrote
        // differently keeps its default, and the checks below show which.
        WorkspaceObjectProperties props3 = JsonConvert.DeserializeObject<WorkspaceObjectProperties>(json);      

        foreach (var field in props3.GetType().GetFields())
        {
            Debug.Log("props2: " + field.Name + " = " + field.GetValue(props2));
            Debug.Log("props3: " + field.Name + " = " + field.GetValue(props3));
        }

        foreach (var field in props3.noteProperties.GetType().GetFields())
        {
            // Each pair prints the props2 value first and the props3 value second under the same
            // label.
            Debug.Log("noteProperties." + field.Name + " = " + field.GetValue(props2.noteProperties));
            Debug.Log("noteProperties." + field.Name + " = " + field.GetValue(props3.noteProperties));
        }

        Debug.Log("Props.id is different: " + (props2.id != props3.id).ToString());
        Debug.Log("Props.name is different: " + (props2.name != props3.name).ToString());
        Debug.Log("Props.type is different: " + (props2.type != props3.type).ToString());
        // Unity's Vector3 and Quaternion operators compare approximately, so tiny float rounding
        // from a text round trip does not count as a difference.
        Debug.Log("Props.position is different: " + (props2.position != props3.position).ToString());
        Debug.Log("Props.rotation is different: " + (props2.rotation != props3.rotation).ToString());
        Debug.Log("Props.scale is different: " + (props2.scale != props3.scale).ToString());
        Debug.Log("Props.isInteractable is different: " + (props2.isInteractable != props3.isInteractable).ToString());
        Debug.Log("Props.noteProperties.text is different: " + (props2.noteProperties.text != props3.noteProperties.text).ToString());
        Debug.Log("Props.noteProperties.color is different: " + (props2.noteProperties.color != props3.noteProperties.color).ToString());
        Debug.Log("Props.noteProperties.size is different: " + (props2.noteProperties.size != props3.noteProperties.size).ToString());



    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
