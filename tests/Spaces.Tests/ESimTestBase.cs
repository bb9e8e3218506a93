using System.Globalization;
using System.Reflection;
using System;
using ESim;
using Melritec.Spaces.SDK;
using Pritatec;
using Spaces.Common;
using Spaces.Demo;
using UnityEngine;
using UnityEngine.XR;

namespace Spaces.Tests
{
    /// <summary>Base of the 006 tests: the part's static state starts empty, numbers print with a point, and scene objects are built as Host binds them.</summary>
    public abstract class ESimTest : EngineTest
    {
        static readonly MethodInfo bind = typeof(Host.Interpreter).GetMethod("BindEngineFields", BindingFlags.NonPublic | BindingFlags.Static);

        protected ESimTest()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            ScrewBehaviour.AllActiveScrews.Clear();
            ChapterSelection.ChapterManager.selectedChapter = 0;
            SceneLoadManager.sceneLoadedBefore = false;
        }

        /// <summary>Like Make, and engine-typed fields left empty get a fresh child or blank asset, as a scene (or Host) binds them.</summary>
        protected static T Built<T>(string name, params (string field, object value)[] fields) where T : Component
        {
            Engine.BeginLoad();
            var c = new GameObject(name).AddComponent<T>();
            foreach (var (f, v) in fields) Set(c, f, v);
            Bind(c);
            Engine.EndLoad();
            return c;
        }

        /// <summary>Fills the engine-typed fields left empty, as Host does when a scene loads.</summary>
        protected static void Bind(Component c) => bind.Invoke(null, new object[] { c });

        protected static ENode Node(string name, ENode.Phase phase = ENode.Phase.None, bool source = false) =>
            Make<ENode>(name, ("_phase", phase), ("startDistribution", source));

        /// <summary>A conductor on a child of from, leading to to (copper, length in m, cross-section in mm²).</summary>
        protected static Conductor Wire(ENode from, ENode to, float length = 1f, float diameter = 2.5f)
        {
            Engine.BeginLoad();
            var go = new GameObject("wire");
            go.transform.SetParent(from.transform, false);
            var c = go.AddComponent<Conductor>();
            Set(c, "_outNode", to);
            Set(c, "length", length);
            Set(c, "diameter", diameter);
            Engine.EndLoad();
            return c;
        }

        /// <summary>A wire as the cable prefabs hold it: end 0 and end 1 (grabbable, snappable, with their four end-state children) and the body drawn between the ends' anchors.</summary>
        protected static WireController NewWire(string name, Vector3 a, Vector3 b, WireController.WIRECOLOR color = WireController.WIRECOLOR.Black, bool dispenser = false, bool active = true)
        {
            Engine.BeginLoad();
            var root = new GameObject(name);
            root.SetActive(active);
            GameObject Part(string n, Vector3 at)
            {
                var go = Child(root.transform, n);
                go.transform.position = at;
                go.AddComponent<BoxCollider>().size = Vector3.one * 0.02f;
                go.AddComponent<Rigidbody>().useGravity = false;
                go.AddComponent<Grabbable>();
                go.AddComponent<Snappable>();
                return go;
            }
            WireEndController End(string n, Vector3 at) { var e = Part(n, at).AddComponent<WireEndController>(); Bind(e); return e; }
            var (end0, end1) = (End("end0", a), End("end1", b));
            var body = Part("body", (a + b) / 2);
            Set(body.AddComponent<DrawCable>(), "cableMaterial", new Material(Shader.Find("Unlit")) { name = name });
            body.AddComponent<CurveCalculation>().SetAnchors(Child(end0, "anchor").transform, Child(end1, "anchor").transform);
            body.AddComponent<Cable>();
            body.AddComponent<CableCollider>();
            var w = root.AddComponent<WireController>();
            foreach (var (f, v) in new (string, object)[] { ("oneEnd", end0), ("otherEnd", end1), ("drawWireObj", body), ("wireColor", color), ("isConnectedToDispenser", dispenser),
                ("oneEndLRAnchor", end0.transform.GetChild(end0.transform.childCount - 1)), ("otherEndLRAnchor", end1.transform.GetChild(end1.transform.childCount - 1)) }) Set(w, f, v);
            Engine.EndLoad();
            return w;
        }

        /// <summary>A screw terminal: a wire snap field (a 5 cm trigger box) with its screw point and a highlightable screw; with a mesh handler, its hidden cable mesh named Kabel and the terminal name.</summary>
        protected static WireScrewedPoint Terminal(string name, Vector3 at, bool meshHandler = false)
        {
            Engine.BeginLoad();
            var go = new GameObject(name);
            go.transform.position = at;
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = Vector3.one * 0.05f;
            var field = go.AddComponent<SnapField_Wire>();
            var screw = Child(go.transform, "screw");
            screw.AddComponent<HighlightController>().config = Config;
            var point = go.AddComponent<WireScrewedPoint>();
            point.screw = screw.AddComponent<ScrewBehaviour>();
            point.wireSnapfield = field;
            if (meshHandler)
            {
                var mesh = new GameObject("Kabel " + name);
                mesh.SetActive(false);
                mesh.AddComponent<MeshRenderer>();
                mesh.AddComponent<Grabbable>();
                mesh.AddComponent<HighlightController>().config = Config;
                mesh.AddComponent<CableMeshController>();
                Set(go.AddComponent<CableMeshHandler>(), "cableMesh", mesh);
            }
            Engine.EndLoad();
            return point;
        }

        static HighlightingEffectConfiguration config;
        protected static HighlightingEffectConfiguration Config => config ? config : (config = Asset<HighlightingEffectConfiguration>("highlight"));

        /// <summary>The standalone/Spaces helper with its input receiver; VR mode while the XR rig it names is active. Made after the parts it hands itself to.</summary>
        protected static SpacesPortHelper Port(bool vr = false, bool spacesScene = false)
        {
            var rig = new GameObject("xr rig");
            rig.SetActive(vr);
            Engine.BeginLoad();
            var go = new GameObject("port");
            var input = go.AddComponent<SpacesInputReceiver>();
            input.XR_Rig = () => rig;
            var port = go.AddComponent<SpacesPortHelper>();
            Set(port, "_spacesInputReceiver", input);
            Set(port, "_isSpacesScene", spacesScene);
            Engine.EndLoad();
            return port;
        }

        /// <summary>A right XR hand (kinematic, 5 cm trigger sphere) under the player origin, with its controller device.</summary>
        protected static (SYLERIX_XR_Controller hand, EngineXR.Device device) Hand(Vector3 at)
        {
            var device = EngineXR.Connect("Right Controller", InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.Controller | InputDeviceCharacteristics.Right);
            var origin = GameObject.FindWithTag("PlayerOrigin") ?? new GameObject("origin") { tag = "PlayerOrigin" };
            Engine.BeginLoad();
            var go = Child(origin.transform, "hand");
            go.transform.position = at;
            var c = go.AddComponent<SYLERIX_XR_Controller>();
            c.isRightHand = true;
            go.GetComponent<Rigidbody>().isKinematic = true;
            var s = go.AddComponent<SphereCollider>();
            s.isTrigger = true;
            s.radius = 0.05f;
            Engine.EndLoad();
            return (c, device);
        }

        protected static GameObject Child(Component parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }
    }
}
