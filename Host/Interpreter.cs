/*
 * Reads a line-based command script and drives the running program with it. Each line is split
 * into words, and the first word picks the command; an error is printed as "error: ..." and the
 * run goes on. Objects and assets made by new and asset are held between lines and loaded together
 * by Flush. The next command of another kind calls Flush, so set lines in between can fill their
 * fields first. Targets are named by slash paths to game objects and dotted member paths reached
 * through reflection, and text is converted to each member's type by Parse and ParseOne. Click,
 * type, key and drag become pointer events, mouse messages and simulated key presses, with the
 * focused input field and a held press kept between commands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    /// <summary>
    /// Host's typed commands: new, asset, set, call, click, type, key, step, wait, print, quit.
    /// Objects and assets made with new/asset are loaded together (Awake, OnEnable) by the next other command,
    /// after set lines have filled their fields, as a scene being loaded.
    /// </summary>
    public sealed class Interpreter
    {
        /// <summary>
        /// Members declared on one type only, public or not. FindMember and Call walk BaseType
        /// themselves, so inherited private members are reached too. Clearing Instance and adding
        /// Static gives the static set used for type targets.
        /// </summary>
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        readonly TextWriter output;
        /// <summary>
        /// Root objects made by new, keyed by the name given. FindGameObject looks here first, so
        /// another loaded object of the same name does not hide one the script made.
        /// </summary>
        readonly Dictionary<string, GameObject> objects = new Dictionary<string, GameObject>();
        /// <summary>
        /// Named assets made by asset: engine objects or plain data instances. ResolveTarget,
        /// ParseOne, Set and Call all check a name here before looking for a game object of that
        /// name.
        /// </summary>
        readonly Dictionary<string, object> assets = new Dictionary<string, object>();
        /// <summary>
        /// Components added by new since the last Flush. Flush binds their engine-typed fields
        /// before it ends the load.
        /// </summary>
        readonly List<Component> created = new List<Component>();
        /// <summary>
        /// The input field last clicked or typed into. EndEdit, a submitting Return/KeypadEnter and
        /// a click on another object clear it.
        /// </summary>
        Selectable focusedField;
        /// <summary>
        /// What took the press of a "click ... down", kept for a later "click ... up" and for drag.
        /// It is null when no press is held.
        /// </summary>
        GameObject pressed;
        /// <summary>
        /// Set by the first line that is not blank or a comment, so Execute decides only once
        /// whether to start the app scene.
        /// </summary>
        bool started;

        public bool Echo { get; set; }

        /// <summary>A run whose first command is not new/asset/set starts the application (its first scene, see AppScene).</summary>
        public bool StartsApp { get; set; }

        /// <summary>Building a scene: each new root object is a new object, even where one of that name is already loaded.</summary>
        internal bool BuildsScene { get; set; }

        /// <summary>
        /// The writer receives echoed lines, error messages, call results and print output.
        /// </summary>
        public Interpreter(TextWriter output) { this.output = output; }

        /// <summary>
        /// Loading the assembly here adds its types to the current domain's assemblies, which
        /// TypeByName scans. When it cannot be found, lookups use whatever assemblies are already
        /// loaded.
        /// </summary>
        static Interpreter()
        {
            // The project's assembly is only reached by name from typed commands.
            try { Assembly.Load(new AssemblyName("Spaces")); } catch (FileNotFoundException) { }
        }

        /// <summary>
        /// Reads until the reader ends or a quit/exit line. Either way the final Flush loads
        /// anything that new, asset or set left pending.
        /// </summary>
        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
                if (!Execute(line)) break;
            Flush();
        }

        /// <summary>Runs one command line; false after quit.</summary>
        public bool Execute(string line)
        {
            line = line.Trim();
            // Blank and # lines return before the echo, so comments never show in the output.
            // Tokenize then always yields at least one word, because the trimmed line is not
            // empty.
            if (line.Length == 0 || line.StartsWith("#")) return true;
            if (Echo) output.WriteLine("> " + line);
            var words = Tokenize(line);
            // Only the command word ignores case; object, type and member names keep theirs.
            string cmd = words[0].ToLowerInvariant();
            try
            {
                // new, asset and set extend the pending load. Any other command first calls Flush,
                // so Awake/OnEnable have run before it acts on the objects.
                bool editing = cmd == "new" || cmd == "asset" || cmd == "set";
                // With StartsApp, a run whose first command is an editing one never starts the app
                // scene, because started is set either way.
                if (!started) { started = true; if (StartsApp && !editing) AppScene.Start(); }
                if (!editing) Flush();
                switch (cmd)
                {
                    case "new": New(words); break;
                    case "asset": Asset(words); break;
                    // RestAfter(line, 2) keeps the raw text after "set <target>", so string values
                    // with spaces and JSON survive intact. The tokenized words after the target
                    // are passed as well, for lists and event listeners.
                    case "set": Set(words, RestAfter(line, 2)); break;
                    case "call": Call(words); break;
                    case "click": Click(ResolveGameObject(Arg(words, 1)), words.Count > 2 ? words[2].ToLowerInvariant() : ""); break;
                    // The offset is one word such as (10,-5) or 10,-5, with no space inside it. A
                    // single number moves along x only, because ParseOne fills a missing y with 0.
                    case "drag": Drag((Vector2)ParseOne(typeof(Vector2), Arg(words, 1), Arg(words, 1))); break;
                    case "type": Type(ResolveGameObject(Arg(words, 1)), RestAfter(line, 2)); break;
                    case "key": Key(Arg(words, 1)); break;
                    // step with no count advances one frame.
                    case "step": Engine.Step(words.Count > 1 ? int.Parse(words[1], CultureInfo.InvariantCulture) : 1); break;
                    case "wait": Engine.Wait(float.Parse(Arg(words, 1), CultureInfo.InvariantCulture)); break;
                    case "print": Print(Arg(words, 1)); break;
                    case "quit": case "exit": return false;
                    default: throw new ArgumentException($"unknown command '{words[0]}'");
                }
            }
            catch (Exception e)
            {
                // Reflection wraps exceptions thrown by invoked methods, getters and setters, and
                // the inner exception carries the message worth printing. Any error is only
                // printed, and Execute still returns true so the run continues.
                if (e is TargetInvocationException tie && tie.InnerException != null) e = tie.InnerException;
                output.WriteLine("error: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// A missing word becomes an ArgumentException, which Execute prints like any other command
        /// error.
        /// </summary>
        static string Arg(List<string> words, int i) => i < words.Count ? words[i] : throw new ArgumentException("missing argument");

        // ---------------- Loading (the scene editor's part) ----------------

        void New(List<string> words)
        {
            string path = Unquote(Arg(words, 1));
            // The first editing command opens a load; Flush closes it.
            if (!Engine.IsLoading) Engine.BeginLoad();
            // While a scene is being built, a plain root name reuses only an object this
            // interpreter made, so an already loaded object of that name is not picked up.
            // Otherwise any existing object at the path is reused, and the listed components are
            // added to it.
            GameObject go = BuildsScene && !path.Contains('/') ? (objects.TryGetValue(path, out var own) ? own : null) : FindGameObject(path);
            if (go == null)
            {
                // For "a/b/c" the new object is named c and parented under a/b, which must already
                // exist. Only root objects go into objects, keyed by their full name.
                int slash = path.LastIndexOf('/');
                go = new GameObject(slash < 0 ? path : path.Substring(slash + 1));
                if (slash >= 0)
                {
                    var parent = FindGameObject(path.Substring(0, slash)) ?? throw new ArgumentException($"no object '{path.Substring(0, slash)}'");
                    go.transform.SetParent(parent.transform, false);
                }
                else objects[path] = go;
            }
            foreach (var typeName in words.Skip(2))
            {
                var t = TypeByName(typeName, typeof(Component));
                // When AddComponent returns null, the object's existing component of that type is
                // taken instead and is still queued for Flush.
                var c = go.AddComponent(t) ?? go.GetComponent(t);
                if (c != null) created.Add(c);
            }
        }

        void Asset(List<string> words)
        {
            string name = Arg(words, 1);
            System.Type t;
            // The type is first looked up among engine objects. Any type of that name is tried
            // only when that lookup throws, whether because nothing matched or because several
            // did.
            try { t = TypeByName(Arg(words, 2), typeof(Object)); }
            catch (ArgumentException) { t = TypeByName(Arg(words, 2), typeof(object)); }
            if (!Engine.IsLoading) Engine.BeginLoad();
            // A plain [Serializable] class (inspector data) is made with its defaults, as the serializer would.
            if (!typeof(Object).IsAssignableFrom(t)) { var data = Serializer.New(t); Serializer.InitDefaults(data); assets[name] = data; }
            else assets[name] = BlankAsset(t, name);
        }

        /// <summary>
        /// ScriptableObject types go through CreateInstance. Other engine object types are built by
        /// their constructor, public or not, and registered with Engine.AssetCreated. The name is
        /// set so that Format and print show it. BindEngineFields also uses this to fill empty
        /// asset-typed fields.
        /// </summary>
        static Object BlankAsset(System.Type t, string name)
        {
            Object asset;
            if (typeof(ScriptableObject).IsAssignableFrom(t)) asset = ScriptableObject.CreateInstance(t);
            else
            {
                asset = (Object)Activator.CreateInstance(t, true);
                Engine.AssetCreated(asset);
            }
            asset.name = name;
            return asset;
        }

        /// <summary>Loads what new/asset made: fills engine-typed fields left empty, as a scene binds them, then Awake/OnEnable.</summary>
        public void Flush()
        {
            // Outside a load there is nothing to do, so the Flush at the start of each non-editing
            // command costs nothing when no editing happened.
            if (!Engine.IsLoading) return;
            // Binding runs over a copy, and the list is cleared afterwards so the next load starts
            // empty.
            foreach (var c in created.ToArray()) BindEngineFields(c);
            created.Clear();
            // The load ends only after the fields are bound, so Awake/OnEnable (per the class
            // summary) already see them filled.
            Engine.EndLoad();
        }

        /// <summary>
        /// Gives each empty serialized field of an engine type a value, the way a scene reference
        /// would. A GameObject or Transform field gets a child named after the field. A Component
        /// field gets that child's component, added with Engine.ConcreteTypeFor when absent. Any
        /// other engine object gets a blank asset. Components from the engine's own assembly and
        /// dead ones are skipped.
        /// </summary>
        static void BindEngineFields(Component c)
        {
            if (!Object.IsAlive(c) || c.GetType().Assembly == typeof(Object).Assembly) return;
            foreach (var f in Serializer.SerializedFields(c.GetType()))
            {
                var t = f.FieldType;
                if (!typeof(Object).IsAssignableFrom(t) || t.Assembly != typeof(Object).Assembly) continue;
                // A field that already holds a live object, for instance one set by a set line, is
                // left alone; a destroyed object counts as empty.
                if (f.GetValue(c) is Object existing && existing) continue;
                // Names lose leading underscores and then an "m_" prefix: "_m_Icon" gives "Icon"
                // and "m_Title" gives "Title".
                string name = f.Name.TrimStart('_');
                if (name.StartsWith("m_")) name = name.Substring(2);
                object value;
                if (t == typeof(GameObject)) value = Child(c, name, typeof(Transform)).gameObject;
                else if (typeof(Transform).IsAssignableFrom(t)) value = Child(c, name, t).transform;
                else if (typeof(Component).IsAssignableFrom(t))
                {
                    var child = Child(c, name, typeof(Transform));
                    value = child.GetComponent(t) is Component placed && placed ? placed : child.gameObject.AddComponent(Engine.ConcreteTypeFor(t));
                }
                else value = BlankAsset(Engine.ConcreteTypeFor(t), name);
                f.SetValue(c, value);
            }
        }

        /// <summary>The owner's descendant of that name (an object the scene placed there), else a new child.</summary>
        static Transform Child(Component owner, string name, System.Type transformType)
        {
            // Inactive descendants are searched too, the owner itself is excluded, and the
            // transform must be of the requested type. A RectTransform field therefore matches
            // only a RectTransform child. A new child gets a RectTransform only when that exact
            // type is asked for, and it is parented without keeping its world position.
            var placed = owner.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t != owner.transform && t.name == name && transformType.IsInstanceOfType(t));
            if (placed != null) return placed;
            var go = transformType == typeof(RectTransform) ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            go.transform.SetParent(owner.transform, false);
            return go.transform;
        }

        // ---------------- Targets ----------------

        GameObject FindGameObject(string path)
        {
            var parts = Unquote(path).Split('/');
            // The root is looked up in order: a live object from objects, then a root-level object
            // of that name anywhere (inactive ones included), then an object of that name at any
            // depth.
            GameObject go = objects.TryGetValue(parts[0], out var g) && g ? g : AllGameObjects().FirstOrDefault(x => x.name == parts[0] && x.transform.parent == null)
                ?? AllGameObjects().FirstOrDefault(x => x.name == parts[0]);
            if (go == null || parts.Length == 1) return go;
            var t = go.transform;
            // "#n" picks the n-th child (from the end when negative), e.g. the last chat bubble: container/#-1.
            foreach (var part in parts.Skip(1))
            {
                if (part.StartsWith("#") && int.TryParse(part.Substring(1), out int i))
                {
                    // With 3 children, #-1 becomes 2, while #-4 becomes -1, which is out of range
                    // and yields null. A "#" part that is not a number is looked up as a child
                    // name instead.
                    if (i < 0) i += t.childCount;
                    t = i >= 0 && i < t.childCount ? t.GetChild(i) : null;
                }
                else t = t.Find(part);
                // A missing step returns null instead of throwing; ResolveGameObject turns that
                // null into an error.
                if (t == null) return null;
            }
            return t.gameObject;
        }

        /// <summary>
        /// Inactive objects are included. Each call scans every transform, and FindGameObject may
        /// scan twice.
        /// </summary>
        static IEnumerable<GameObject> AllGameObjects() => Object.FindObjectsOfType<Transform>(true).Select(t => t.gameObject);

        GameObject ResolveGameObject(string path) => FindGameObject(path) ?? throw new ArgumentException($"no object '{path}'");

        /// <summary>Splits "obj.Component.member.member" (or "asset.member") into the object and the member path.</summary>
        (object target, string[] path) ResolveTarget(string spec)
        {
            var parts = SplitPath(spec);
            // An asset name wins over a game object, and the rest of the path starts at the
            // asset's members.
            if (assets.TryGetValue(parts[0], out var asset)) return (asset, parts.Skip(1).ToArray());
            var go = ResolveGameObject(parts[0]);
            if (parts.Length > 1)
            {
                // The second part counts as a component only when the object has a matching one.
                // Otherwise it is the first member of the GameObject itself, as in "Player.name".
                var comp = FindComponent(go, parts[1]);
                if (comp != null) return (comp, parts.Skip(2).ToArray());
            }
            return (go, parts.Skip(1).ToArray());
        }

        /// <summary>"obj.member.member" split at its dots; a quoted object path ("SYNCER - drawer".Component) may hold spaces and dots.</summary>
        static string[] SplitPath(string spec)
        {
            // "\"A.b c\".Text.text" gives [A.b c, Text, text]. A leading quote with no closing one
            // falls back to a plain split on dots.
            int end = spec.StartsWith("\"") ? spec.IndexOf('"', 1) : -1;
            if (end < 0) return spec.Split('.');
            string rest = spec.Substring(end + 1).TrimStart('.');
            return new[] { spec.Substring(1, end - 1) }.Concat(rest.Length > 0 ? rest.Split('.') : new string[0]).ToArray();
        }

        static Component FindComponent(GameObject go, string typeName)
        {
            // The first pass matches each component's class or any base class below Component, by
            // short or full name, in component order. Interface names are tried only if that finds
            // nothing, so a class name beats an interface.
            foreach (var c in go.GetComponents<Component>())
                for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                    if (t.Name == typeName || t.FullName == typeName) return c;
            foreach (var c in go.GetComponents<Component>())
                if (c.GetType().GetInterfaces().Any(i => i.Name == typeName)) return c;
            return null;
        }

        /// <summary>
        /// Scans every loaded assembly. When some types of an assembly fail to load, the ones that
        /// did load are still searched. Open generic definitions are never returned.
        /// </summary>
        static System.Type TypeByName(string name, System.Type baseType)
        {
            var matches = new List<System.Type>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                System.Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                foreach (var t in types)
                    if ((t.Name == name || t.FullName == name) && baseType.IsAssignableFrom(t) && !t.IsGenericTypeDefinition) matches.Add(t);
            }
            if (matches.Count == 0) throw new ArgumentException($"no type '{name}'");
            // Ties are broken in this order: exactly one full-name match, then exactly one type
            // from the Spaces assembly, then exactly one from the engine's assembly. Otherwise the
            // error lists every candidate.
            if (matches.Count > 1)
            {
                var exact = matches.Where(t => t.FullName == name).ToList();
                if (exact.Count == 1) return exact[0];
                var own = matches.Where(t => t.Assembly.GetName().Name == "Spaces").ToList();
                if (own.Count == 1) return own[0];
                // A process with more assemblies (a test run) may hold other types of the same name: the engine's count.
                var engine = matches.Where(t => t.Assembly == typeof(Object).Assembly).ToList();
                if (engine.Count == 1) return engine[0];
                throw new ArgumentException($"'{name}' is ambiguous: {string.Join(", ", matches.Select(t => t.FullName))}");
            }
            return matches[0];
        }

        // ---------------- Members ----------------

        static MemberInfo FindMember(System.Type type, string name)
        {
            // Walks from the type up through its bases. At each level a field is preferred over a
            // property of the same name, and indexers are skipped, so a derived member hides a
            // base one.
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, Members);
                if (f != null) return f;
                var p = t.GetProperty(name, Members);
                if (p != null && p.GetIndexParameters().Length == 0) return p;
            }
            throw new ArgumentException($"{type.Name} has no field or property '{name}'");
        }
        /// <summary>
        /// Members here are only fields or properties without index parameters, as FindMember and
        /// Step return them.
        /// </summary>
        static System.Type MemberType(MemberInfo m) => m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
        static object GetMember(object o, MemberInfo m) => m is FieldInfo f ? f.GetValue(o) : ((PropertyInfo)m).GetValue(o);
        /// <summary>A member's value (a static one of a type), or with a number an element of a list or array ("items.0.field").</summary>
        static object Step(object o, string name) => o is IList list && int.TryParse(name, out int i) ? list[i]
            : o is System.Type st ? GetMember(null, st.GetField(name, Members & ~BindingFlags.Instance | BindingFlags.Static) ?? (MemberInfo)st.GetProperty(name, Members & ~BindingFlags.Instance | BindingFlags.Static) ?? throw new ArgumentException($"{st.Name} has no static '{name}'"))
            : GetMember(o, FindMember(o.GetType(), name));
        static void SetMember(object o, MemberInfo m, object v)
        {
            if (m is FieldInfo f) f.SetValue(o, v);
            else ((PropertyInfo)m).SetValue(o, v);
        }

        /// <summary>
        /// "set Player.Health.max 10" resolves Player, then its Health component, and then sets max
        /// through SetPath. When the first part names neither an asset nor an object, it is taken
        /// as a type.
        /// </summary>
        void Set(List<string> words, string rawValue)
        {
            var parts = SplitPath(Arg(words, 1));
            var valueWords = words.Skip(2).ToList();
            // "Type.field" sets a static field (as call reaches static members) when no object or asset has that name.
            if (!assets.ContainsKey(parts[0]) && FindGameObject(parts[0]) == null)
            {
                System.Type st;
                try { st = TypeByName(parts[0], typeof(object)); } catch (ArgumentException) { throw new ArgumentException($"no object or type '{parts[0]}'"); }
                // Only the two-part "Type.field" form is accepted; a deeper static path is
                // reported as having no such field.
                var field = parts.Length == 2 ? st.GetField(parts[1], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : null;
                if (field == null) throw new ArgumentException($"{st.Name} has no static field '{string.Join(".", parts.Skip(1))}'");
                field.SetValue(null, Parse(field.FieldType, valueWords, rawValue));
                return;
            }
            var (target, path) = ResolveTarget(Arg(words, 1));
            if (path.Length == 0) throw new ArgumentException("set needs a field");
            SetPath(target, path, 0, valueWords, rawValue);
        }

        /// <summary>
        /// Recurses along the path one member at a time. A number in the middle of a path indexes a
        /// list or array, while the last part is always looked up as a member name.
        /// </summary>
        void SetPath(object obj, string[] path, int i, List<string> words, string raw)
        {
            if (obj is IList list && i < path.Length - 1 && int.TryParse(path[i], out int index))
            {
                var item = list[index] ?? throw new ArgumentException($"{path[i]} is null");
                SetPath(item, path, i + 1, words, raw);
                // The item is written back because it may be a struct, whose changes would
                // otherwise stay in a boxed copy.
                list[index] = item;
                return;
            }
            var m = FindMember(obj.GetType(), path[i]);
            if (i < path.Length - 1)
            {
                var child = GetMember(obj, m) ?? throw new ArgumentException($"{path[i]} is null");
                SetPath(child, path, i + 1, words, raw);
                // A value-type member is likewise changed on a boxed copy and must be stored back
                // into its parent. For "Thing.Comp.offset.x 2", offset is read, its x is set, and
                // offset is written back. Reference-type members are changed in place.
                if (child.GetType().IsValueType) SetMember(obj, m, child);
                return;
            }
            var type = MemberType(m);
            // An event member gets a persistent listener instead of a value. The first value word
            // names <object>.<Component>.<method>, and an optional second word is a fixed
            // argument. A null event is created first.
            if (typeof(UnityEventBase).IsAssignableFrom(type))
            {
                var evt = (UnityEventBase)GetMember(obj, m);
                if (evt == null) { evt = (UnityEventBase)Activator.CreateInstance(type, true); SetMember(obj, m, evt); }
                var (listener, methodPath) = ResolveTarget(Arg(words, 0));
                if (methodPath.Length != 1 || !(listener is Object lo)) throw new ArgumentException("a listener is <object>.<Component>.<method>");
                // The fixed argument is parsed to the type of the method's single parameter.
                object staticArg = words.Count > 1 ? ParseStaticArgument(lo, methodPath[0], words[1]) : null;
                evt.AddPersistentListener(lo, methodPath[0], staticArg);
                return;
            }
            SetMember(obj, m, Parse(type, words, raw));
        }

        /// <summary>
        /// The first instance method of that name with one parameter decides the type the word is
        /// parsed to. Other overloads are not tried.
        /// </summary>
        object ParseStaticArgument(Object target, string method, string word)
        {
            var m = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == 1);
            if (m == null) throw new ArgumentException($"{target.GetType().Name} has no method {method} with one parameter");
            return Parse(m.GetParameters()[0].ParameterType, new List<string> { word }, word);
        }

        object Parse(System.Type t, List<string> words, string raw)
        {
            // A string takes the whole raw text, unquoted, so it may hold spaces: "hello world" in
            // quotes becomes hello world.
            if (t == typeof(string)) return Unquote(raw);
            // Arrays and List<T> take one element per word, each parsed on its own. Everything
            // else reads only the first word, or an empty one when there is none.
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var elem = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = words.Select(w => Parse(elem, new List<string> { w }, w)).ToList();
                if (t.IsArray) { var a = Array.CreateInstance(elem, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); return a; }
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in items) list.Add(item);
                return list;
            }
            return ParseOne(t, words.Count > 0 ? words[0] : "", raw);
        }

        object ParseOne(System.Type t, string word, string raw)
        {
            // The word null clears a reference-type member; for value types it goes on to normal
            // parsing.
            if (word == "null" && !t.IsValueType) return null;
            var inv = CultureInfo.InvariantCulture;
            if (t == typeof(string)) return Unquote(word);
            // An asset name is accepted for any reference type the asset fits, so set can link a
            // data object or ScriptableObject made by asset.
            if (!t.IsValueType && assets.TryGetValue(word, out var data) && t.IsInstanceOfType(data)) return data;
            if (t == typeof(bool)) return bool.Parse(word);
            // Enum names ignore case, and flags are joined with |: A|B becomes "A,B" for
            // Enum.Parse.
            if (t.IsEnum) return Enum.Parse(t, word.Replace('|', ','), true);
            if (t.IsPrimitive || t == typeof(decimal)) return Convert.ChangeType(word, t, inv);
            // Vector words take the form (x,y,z) or x,y,z with no spaces, since a space splits
            // words. Missing trailing parts become 0, so (1,2) read as a Vector3 gives (1, 2, 0).
            // Vector4, Rect and the int vectors need every part they index.
            float[] F() => word.Trim('(', ')').Split(',').Select(s => float.Parse(s, inv)).ToArray();
            if (t == typeof(Vector3)) { var v = F(); return new Vector3(v[0], v.Length > 1 ? v[1] : 0, v.Length > 2 ? v[2] : 0); }
            if (t == typeof(Vector2)) { var v = F(); return new Vector2(v[0], v.Length > 1 ? v[1] : 0); }
            if (t == typeof(Vector4)) { var v = F(); return new Vector4(v[0], v[1], v[2], v.Length > 3 ? v[3] : 0); }
            // The int vectors truncate, so 1.9 becomes 1.
            if (t == typeof(Vector2Int)) { var v = F(); return new Vector2Int((int)v[0], (int)v[1]); }
            if (t == typeof(Vector3Int)) { var v = F(); return new Vector3Int((int)v[0], (int)v[1], (int)v[2]); }
            // Three numbers are Euler angles; four are the raw x, y, z, w components.
            if (t == typeof(Quaternion)) { var v = F(); return v.Length == 4 ? new Quaternion(v[0], v[1], v[2], v[3]) : Quaternion.Euler(v[0], v[1], v[2]); }
            if (t == typeof(Rect)) { var v = F(); return new Rect(v[0], v[1], v[2], v[3]); }
            if (t == typeof(Color) || t == typeof(Color32))
            {
                Color c;
                // Forms that TryParseHtmlString accepts come first. Otherwise the word is read as
                // r,g,b with an optional alpha, which defaults to 1.
                if (!ColorUtility.TryParseHtmlString(word, out c)) { var v = F(); c = new Color(v[0], v[1], v[2], v.Length > 3 ? v[3] : 1); }
                return t == typeof(Color) ? (object)c : (Color32)c;
            }
            // Engine objects and interfaces are named by object path, optionally followed by a
            // component. "Panel" gives the object's first component of the field's type, while
            // "Panel.Button" picks the named component, which must fit that type. For GameObject
            // or Object fields, an unknown component name falls back to the object itself.
            if (typeof(Object).IsAssignableFrom(t) || t.IsInterface)
            {
                var parts = SplitPath(word);
                var go = ResolveGameObject(parts[0]);
                if (t == typeof(GameObject) || t == typeof(Object)) return parts.Length > 1 ? (object)FindComponent(go, parts[1]) ?? go : go;
                var comp = parts.Length > 1 ? FindComponent(go, parts[1]) : go.GetComponent(t);
                if (comp == null || !t.IsInstanceOfType(comp)) throw new ArgumentException($"'{word}' has no {t.Name}");
                return comp;
            }
            // A value type made from a bool or string (a networked bool or string) takes the word as that.
            var from = t.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == t
                && (m.GetParameters()[0].ParameterType == typeof(bool) || m.GetParameters()[0].ParameterType == typeof(string)));
            // The word is first parsed to the operator's parameter type (bool or string), then
            // converted through the operator.
            if (from != null) return from.Invoke(null, new[] { ParseOne(from.GetParameters()[0].ParameterType, word, raw) });
            // Remaining reference types and [Serializable] structs are read from the raw text as
            // JSON with JsonUtility, for example {"a":1}.
            if (!t.IsValueType || (t.Attributes & TypeAttributes.Serializable) != 0) return JsonUtility.FromJson(raw, t);
            throw new ArgumentException($"cannot read a {t.Name} from '{word}'");
        }

        static string Unquote(string s)
        {
            s = s ?? "";
            // Only a string with a quote at both ends is changed: the quotes are removed, and \"
            // and \n escapes are expanded. Anything else passes through as is, and null becomes
            // empty.
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2).Replace("\\\"", "\"").Replace("\\n", "\n");
            return s;
        }

        // ---------------- call ----------------

        void Call(List<string> words)
        {
            // "Type.Method" calls a static method when no object or asset has that name.
            string spec = Arg(words, 1), first = SplitPath(spec)[0];
            // The type is resolved only when the name is neither an asset nor an object, so that
            // case gives the clearer "no object or type" error.
            System.Type StaticType() { try { return TypeByName(first, typeof(object)); } catch (ArgumentException) { throw new ArgumentException($"no object or type '{first}'"); } }
            var (target, path) = assets.ContainsKey(first) || FindGameObject(first) != null ? ResolveTarget(spec)
                : (StaticType(), SplitPath(spec).Skip(1).ToArray());
            if (path.Length == 0) throw new ArgumentException("call needs a method");
            // Parts before the last are stepped through as members, statics of a type, or list
            // indices. "Game.Instance.Restart" reads the static Instance and then calls Restart on
            // it.
            for (int i = 0; i < path.Length - 1; i++) target = Step(target, path[i]);
            string name = path[path.Length - 1];
            var args = words.Skip(2).ToList();
            var candidates = new List<MethodInfo>();
            // A type target has only its static methods searched. An object has instance methods
            // of any visibility searched, from the most derived type up.
            var flags = target is System.Type ? Members & ~BindingFlags.Instance | BindingFlags.Static : Members;
            for (var t = target as System.Type ?? target.GetType(); t != null; t = t.BaseType)
                candidates.AddRange(t.GetMethods(flags).Where(m => m.Name == name && !m.IsGenericMethodDefinition));
            // Overloads are chosen by argument count only. The first with exactly as many
            // parameters as words wins; otherwise the first whose extra parameters are all
            // optional is used, and those parameters take their defaults. Word types are not
            // compared, so among same-count overloads the first found wins.
            var method = candidates.FirstOrDefault(m => m.GetParameters().Length == args.Count)
                ?? candidates.FirstOrDefault(m => m.GetParameters().Length > args.Count && m.GetParameters().Skip(args.Count).All(p => p.IsOptional))
                ?? throw new ArgumentException($"{target.GetType().Name} has no method {name} taking {args.Count} argument(s)");
            var ps = method.GetParameters();
            var values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                values[i] = i < args.Count ? Parse(ps[i].ParameterType, new List<string> { args[i] }, args[i]) : ps[i].DefaultValue;
            // An IEnumerator returned on a MonoBehaviour is started as a coroutine. Any other
            // non-void result is printed as "spec -> value".
            var result = method.Invoke(method.IsStatic ? null : target, values);
            if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            else if (method.ReturnType != typeof(void)) output.WriteLine($"{words[1]} -> {Format(result)}");
        }

        // ---------------- User input ----------------

        /// <summary>
        /// A UI object (under a canvas) gets the pointer events only, at once. An object in the world (a collider outside a canvas, seen by the
        /// main camera) is clicked with the mouse as a user would: the mouse rests over it for eight frames (a hand drops
        /// what it touched before after six fixed steps), then the left
        /// button goes down for a frame and up, and the engine sends the OnMouse messages; "down" only presses (and
        /// holds), "up" moves there and releases.
        /// </summary>
        void Click(GameObject go, string phase)
        {
            var es = EventSystem.current;
            var cam = Camera.main;
            var body = go.GetComponentInChildren<Collider>();
            // ui wins: an object under a Canvas is never treated as a world object, even with a
            // collider. An object that is neither, such as one with no collider or no main camera,
            // gets its OnMouse methods called directly through SendMouse.
            bool ui = go.GetComponentInParent<Canvas>() != null, world = cam != null && body != null && !ui;
            // World objects aim at their collider's bounds center, other objects at their
            // transform position, projected by the main camera. With no main camera the mouse
            // stays where it was.
            if (cam != null) EngineInput.mousePosition = cam.WorldToScreenPoint(world ? body.bounds.center : go.transform.position);
            if (world) Engine.Step(8);
            var data = new PointerEventData(es)
            {
                button = PointerEventData.InputButton.Left,
                position = EngineInput.mousePosition,
                pressPosition = EngineInput.mousePosition,
                clickCount = 1,
                eligibleForClick = true,
                pointerCurrentRaycast = new RaycastResult { gameObject = go },
                pointerPressRaycast = new RaycastResult { gameObject = go },
            };
            if (phase != "up")
            {
                data.pointerEnter = ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerEnterHandler) ?? go;
                // The press goes to the object up the hierarchy that handled pointer down, or else
                // to the click handler above go. Clicking a label inside a button therefore
                // presses the button.
                data.pointerPress = ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerDownHandler) ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
                // The field being typed in loses focus once the press has selected what was clicked.
                if (focusedField != null && focusedField.gameObject != go) EndEdit();
                // Holding Mouse0 for one frame lets the engine's own mouse handling see the press.
                if (world) { EngineInput.Press(KeyCode.Mouse0); Engine.Step(1); }
                else if (!ui) SendMouse(go, "OnMouseDown");
            }
            // A release alone goes to the object that took the last press ("down"), as the pointer's press stays with it;
            // without one, to the object under the pointer now.
            if (phase == "down") pressed = data.pointerPress;
            else if (phase == "up")
            {
                // A lone release with no held press falls back to whatever handles down, or else
                // click, in go's hierarchy.
                data.pointerPress = pressed ?? ExecuteEvents.GetEventHandler<IPointerDownHandler>(go) ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
                pressed = null;
            }
            if (phase != "down")
            {
                // This check repeats for "up", which skips the press branch above.
                if (focusedField != null && focusedField.gameObject != go) EndEdit();
                // Up and click events go to the pressed handler rather than to go, as a real
                // pointer's events do.
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                if (world) { EngineInput.Release(KeyCode.Mouse0); Engine.Step(1); }
                else if (!ui) { SendMouse(go, "OnMouseUp"); SendMouse(go, "OnMouseUpAsButton"); }
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerClickHandler);
                ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerExitHandler);
            }
            // Clicking an input field, or anything inside one, makes it the focused field. Return
            // then submits it, and the next click elsewhere ends its editing.
            var sel = go.GetComponentInParent<Selectable>();
            if (sel is TMP_InputField || sel is InputField) focusedField = sel;
        }

        /// <summary>The pointer held by "click down" moves by the offset (screen pixels); what took the press gets the drag.</summary>
        void Drag(Vector2 offset)
        {
            // Each command sends a single drag event, to the held press, at the moved position.
            // The press stays held and the mouse position accumulates, so several drags can follow
            // one "click down".
            if (pressed == null) throw new ArgumentException("drag needs a pointer held by click <object> down");
            EngineInput.mousePosition += (Vector3)offset;
            var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = EngineInput.mousePosition, pointerPress = pressed, pointerDrag = pressed, dragging = true };
            ExecuteEvents.Execute(pressed, data, ExecuteEvents.dragHandler);
        }

        /// <summary>
        /// Calls the parameterless method of that name, of any visibility, on each active and
        /// enabled MonoBehaviour of the object itself, not its children. An IEnumerator result is
        /// started as a coroutine.
        /// </summary>
        static void SendMouse(GameObject go, string message)
        {
            foreach (var mb in go.GetComponents<MonoBehaviour>())
            {
                if (!mb.isActiveAndEnabled) continue;
                var m = mb.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
                if (m == null) continue;
                var r = m.Invoke(mb, null);
                if (r is IEnumerator routine) mb.StartCoroutine(routine);
            }
        }

        /// <summary>
        /// The text is the raw rest of the line, unquoted, and it replaces the field's contents.
        /// The first TMP field in the object or its children (inactive included) is chosen over a
        /// legacy InputField. Focus stays on that field until Return, EndEdit or a click elsewhere.
        /// </summary>
        void Type(GameObject go, string text)
        {
            text = Unquote(text);
            var tmp = go.GetComponentInChildren<TMP_InputField>(true);
            if (tmp != null) { tmp.ActivateInputField(); tmp.text = text; focusedField = tmp; return; }
            var legacy = go.GetComponentInChildren<InputField>(true);
            if (legacy != null) { legacy.ActivateInputField(); legacy.text = text; focusedField = legacy; return; }
            throw new ArgumentException($"'{go.name}' has no input field");
        }

        /// <summary>
        /// Deactivates whichever kind of field has focus and forgets it.
        /// </summary>
        void EndEdit()
        {
            if (focusedField is TMP_InputField tmp) tmp.DeactivateInputField();
            else if (focusedField is InputField legacy) legacy.DeactivateInputField();
            focusedField = null;
        }

        void Key(string name)
        {
            var key = EngineInput.Parse(name);
            if (key == KeyCode.None) throw new ArgumentException($"no key '{name}'");
            // Return or KeypadEnter with a focused field submits it first and drops the focus. The
            // key is tapped for one frame either way, so Update code sees it too.
            if ((key == KeyCode.Return || key == KeyCode.KeypadEnter) && focusedField != null)
            {
                if (focusedField is TMP_InputField tmp) tmp.SubmitText();
                else if (focusedField is InputField legacy) legacy.OnSubmit(null);
                focusedField = null;
            }
            EngineInput.Tap(key);
            Engine.Step(1);
        }

        // ---------------- print ----------------

        void Print(string spec)
        {
            // With a member path or a non-engine target, prints "spec = value". A bare GameObject
            // prints its state, components and children. A bare component or asset lists its
            // serialized fields and its readable public properties.
            var (target, path) = ResolveTarget(spec);
            for (int i = 0; i < path.Length; i++) target = Step(target, path[i]);
            if (path.Length > 0 || !(target is Object)) { output.WriteLine($"{spec} = {Format(target)}"); return; }
            if (target is GameObject go)
            {
                var t = go.transform;
                output.WriteLine($"{spec}: {(go.activeInHierarchy ? "active" : "inactive")}, position {Format(t.position)}, rotation {Format(t.eulerAngles)}, scale {Format(t.localScale)}");
                output.WriteLine("  components: " + string.Join(", ", go.GetComponents<Component>().Select(c => c.GetType().Name + (c is Behaviour b && !b.enabled ? " (disabled)" : ""))));
                if (t.childCount > 0) output.WriteLine("  children: " + string.Join(", ", t.Cast<Transform>().Select(c => c.name)));
                return;
            }
            output.WriteLine($"{spec} ({target.GetType().Name}):");
            foreach (var f in Serializer.SerializedFields(target.GetType()))
            {
                // Fields inherited from engine base classes are hidden unless the target's own
                // type is an engine type.
                if (f.DeclaringType.Assembly == typeof(Object).Assembly && !(target.GetType().Assembly == typeof(Object).Assembly)) continue;
                output.WriteLine($"  {f.Name} = {Format(f.GetValue(target))}");
            }
            foreach (var p in target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Only properties declared in the target's own assembly are listed, so a project
                // component shows its own properties and not the engine's.
                if (p.GetIndexParameters().Length > 0 || p.DeclaringType.Assembly != target.GetType().Assembly || !p.CanRead) continue;
                // For a target from the engine's assembly, properties of Object, Component,
                // Behaviour and MonoBehaviour are still left out.
                if (p.DeclaringType == typeof(Object) || p.DeclaringType == typeof(Component) || p.DeclaringType == typeof(Behaviour) || p.DeclaringType == typeof(MonoBehaviour)) continue;
                object v;
                // A getter that throws is skipped, so one failing property does not stop the
                // listing.
                try { v = p.GetValue(target); } catch (TargetInvocationException) { continue; }
                output.WriteLine($"  {p.Name} = {Format(v)}");
            }
        }

        /// <summary>
        /// Dead engine objects print null, checked before any type case. Floats get at most four
        /// decimals in the invariant culture, so 0.123456 prints 0.1235 and 2 prints 2; adding zero
        /// turns -0 into 0. Strings are caught before IEnumerable. Dictionaries print {k: v} and
        /// other collections print [a, b].
        /// </summary>
        public static string Format(object v)
        {
            switch (v)
            {
                case null: return "null";
                case Object o when !o: return "null";
                case GameObject g: return g.name;
                case Component c: return $"{c.name} ({c.GetType().Name})";
                case Object o: return $"{o.name} ({o.GetType().Name})";
                case string s: return s;
                case float f: return (f + 0f).ToString("0.####", CultureInfo.InvariantCulture);
                case double d: return (d + 0d).ToString("0.####", CultureInfo.InvariantCulture);
                case Vector3 v3: return $"({Format(v3.x)}, {Format(v3.y)}, {Format(v3.z)})";
                case Vector2 v2: return $"({Format(v2.x)}, {Format(v2.y)})";
                case UnityEventBase e: return $"{e.GetPersistentEventCount()} persistent listener(s)";
                case IDictionary dict: return "{" + string.Join(", ", dict.Keys.Cast<object>().Select(k => Format(k) + ": " + Format(dict[k]))) + "}";
                case IEnumerable items: return "[" + string.Join(", ", items.Cast<object>().Select(Format)) + "]";
                case IFormattable fm: return fm.ToString(null, CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        // ---------------- Words ----------------

        static List<string> Tokenize(string line)
        {
            // Splits on whitespace outside double quotes. The quotes stay in the words so that
            // Unquote and SplitPath can see them, and an unclosed quote runs to the end of the
            // line.
            var words = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            foreach (char ch in line)
            {
                if (ch == '"') { quoted = !quoted; sb.Append(ch); continue; }
                if (char.IsWhiteSpace(ch) && !quoted) { if (sb.Length > 0) { words.Add(sb.ToString()); sb.Clear(); } continue; }
                sb.Append(ch);
            }
            if (sb.Length > 0) words.Add(sb.ToString());
            return words.Select(w => w.Length >= 2 && w[0] == '"' && w[w.Length - 1] == '"' ? w : w).ToList();
        }

        /// <summary>The raw text after the first n words (for string values with spaces).</summary>
        static string RestAfter(string line, int n)
        {
            // Skips n words the way Tokenize splits them, quotes included, then returns the
            // trimmed rest. For set A.B.text followed by "hi there" in quotes, with n 2, it
            // returns the quoted text, and Parse removes the quotes later. With fewer than n words
            // it returns an empty string.
            int i = 0;
            for (int w = 0; w < n; w++)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
                bool quoted = false;
                while (i < line.Length && (quoted || !char.IsWhiteSpace(line[i]))) { if (line[i] == '"') quoted = !quoted; i++; }
            }
            return line.Substring(Math.Min(i, line.Length)).Trim();
        }
    }
}
