using System.Globalization;
using System.Reflection;
using ESim;
using UnityEngine;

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

        protected static GameObject Child(Component parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }
    }
}
