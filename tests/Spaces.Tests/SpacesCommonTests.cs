/*
 * Checks shared scene components: spawn locations, cables, grid and anchor snapping, resetters,
 * trigger zones, popups, hover labels, the offline setting, spinners, billboards and data assets.
 * Tests create objects with Make or between BeginLoad and EndLoad, and set private serialized
 * fields by name with Set. They step or wait the engine and then check transforms, line renderer
 * points, log lines and saved settings. Static helpers build the setups used again and again: a
 * cable, a snap grid, a held part, an anchor, a trigger zone, a moving body and a popup.
 */
using System.Collections.Generic;
using System.Linq;
using Fusion;
using Melritec.Spaces;
using Melritec.TTS;
using Pritatec;
using Spaces.Common;
using TMPro;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 016: spawn points, cables, grid snapping, resetters, trigger events, popups, config, helpers, data assets.</summary>
    public class SpacesCommonTests : EngineTest
    {
        /// <summary>
        /// With spawnRadius 0 the start pose is exactly the location's own position and yaw.
        /// </summary>
        [Fact]
        public void SpawnLocationWithoutRadiusGivesItsOwnPose()
        {
            var spawn = Make<PlayerCircleSpawnLocation>("spawn", ("spawnRadius", 0f));
            spawn.transform.SetPositionAndRotation(new Vector3(1, 0, 2), Quaternion.Euler(0, 90, 0));

            Pose pose = spawn.GetStartPose();

            Assert.Equal(new Vector3(1, 0, 2), pose.position);
            Assert.Equal(90f, pose.rotation.eulerAngles.y, 3);
        }

        [Fact]
        public void SpawnPositionsSpreadOverTheFlatDiscAroundTheLocation()
        {
            // A 2 m radius with the location at (1, 3, 2); every sample must keep y = 3 and lie
            // inside the disc.
            var spawn = Make<PlayerFixedSpawnLocation>("spawn", ("spawnRadius", 2f));
            spawn.transform.position = new Vector3(1, 3, 2);

            // 300 samples are enough for both checks below: some land near the rim (above 1.8 m)
            // and some near the centre (under 0.5 m), and none goes past 2 m apart from float
            // tolerance.
            var offsets = Enumerable.Range(0, 300).Select(_ => spawn.GetStartPose().position).ToList();

            Assert.All(offsets, p => Assert.Equal(3f, p.y));
            var radii = offsets.Select(p => new Vector2(p.x - 1, p.z - 2).magnitude).ToList();
            Assert.True(radii.Max() <= 2.0001f && radii.Max() > 1.8f && radii.Min() < 0.5f);
        }

        /// <summary>
        /// Builds a cable between two anchor objects inside one load block. The curve, its anchors
        /// and its segment curve are set by field name, and DrawCable and Cable are added on the
        /// same object.
        /// </summary>
        static CurveCalculation Cable(Vector3 from, Vector3 to, AnimationCurve segmentsCurve)
        {
            Engine.BeginLoad();
            var a0 = new GameObject("end0");
            var a1 = new GameObject("end1");
            a0.transform.position = from;
            a1.transform.position = to;
            var go = new GameObject("cable");
            var curve = go.AddComponent<CurveCalculation>();
            Set(curve, "anchor0", a0);
            Set(curve, "anchor1", a1);
            Set(curve, "segmentsCurve", segmentsCurve);
            go.AddComponent<DrawCable>();
            go.AddComponent<Cable>();
            Engine.EndLoad();
            return curve;
        }

        /// <summary>
        /// Reads back every point the LineRenderer on the component's object currently holds.
        /// </summary>
        static Vector3[] Line(Component c)
        {
            var line = c.GetComponent<LineRenderer>();
            var points = new Vector3[line.positionCount];
            line.GetPositions(points);
            return points;
        }

        [Fact]
        public void CableIsDrawnAsABezierBulgingAlongTheAnchorsUp()
        {
            // Anchors 2 m apart along x with a linear segment curve.
            var cable = Cable(Vector3.zero, new Vector3(2, 0, 0), AnimationCurve.Linear(0, 0, 1, 1));

            Engine.Step(1);

            var points = Line(cable);
            // The line has 51 points running from one anchor to the other. The middle point (index
            // 25) is lifted to y = 0.45, so the curve bulges along the anchors' up axis and not
            // straight between them.
            Assert.Equal(51, points.Length);
            Assert.Equal(Vector3.zero, points[0]);
            Assert.Equal(new Vector3(2, 0, 0), points[50]);
            Assert.True(Vector3.Distance(new Vector3(1, 0.45f, 0), points[25]) < 1e-4f);
        }

        [Fact]
        public void CableSegmentCountFollowsTheCurveOrDistanceAndRedrawsOnlyWhenAnAnchorMoves()
        {
            // An empty AnimationCurve on a 2 m cable gives 51 points, while no curve at all on a
            // 0.5 m cable gives 28. The count then comes from the curve or from the distance.
            var flat = Cable(Vector3.zero, new Vector3(2, 0, 0), new AnimationCurve());
            var noCurve = Cable(Vector3.zero, new Vector3(0.5f, 0, 0), null);
            Engine.Step(1);
            Assert.Equal(51, Line(flat).Length);
            Assert.Equal(28, Line(noCurve).Length);

            var before = Line(flat);
            // Only rotating an anchor leaves the points unchanged, because a redraw happens only
            // when an anchor moves.
            flat.Anchor0.transform.rotation = Quaternion.Euler(0, 0, 90);
            Engine.Step(1);
            Assert.Equal(before, Line(flat));

            // Moving the other anchor by 1 cm triggers a redraw. Anchor0 was turned 90° about z,
            // so its up axis now points along -x, and the first control point follows it.
            flat.Anchor1.transform.position = new Vector3(2, 0, 0.01f);
            Engine.Step(1);
            Assert.True(Line(flat)[1].x < 0); // the first control point now lies along the turned up axis (-x)
            // Four points spaced one unit apart on a straight line give a length of 3.
            Assert.Equal(3f, CurveCalculation.CalculateCurveLength(new[] { Vector3.zero, Vector3.right, 2 * Vector3.right, 3 * Vector3.right }, 4), 4);
        }

        [Fact]
        public void CablePositionsSetBeforeStartAreDrawn()
        {
            // SetPositions is called on a fresh DrawCable before it has started, and UpdateCable
            // must still draw exactly those three points.
            var draw = new GameObject("cable").AddComponent<DrawCable>();
            draw.SetPositions(new[] { Vector3.zero, Vector3.up, Vector3.right });
            draw.UpdateCable();
            Assert.Equal(new[] { Vector3.zero, Vector3.up, Vector3.right }, Line(draw));
        }

        [Fact]
        public void LongCableAddsASegmentWhenAnEndIsPulledAwayAndCollapsesWhenTheEndsMeet()
        {
            Engine.BeginLoad();
            var end0 = new GameObject("end0");
            var end1 = new GameObject("end1");
            // The ends start 0.5 m apart, which gives the long cable three children.
            end1.transform.position = new Vector3(0.5f, 0, 0);
            var prefab = new GameObject("segment");
            prefab.AddComponent<CurveCalculation>();
            var cable = new GameObject("long").AddComponent<LongCable>();
            Set(cable, "anchor0", end0);
            Set(cable, "anchor1", end1);
            Set(cable, "segmentPrefab", prefab);
            Engine.EndLoad();

            Engine.Step(1);
            Assert.Equal(3, cable.transform.childCount);
            // The long cable's line holds every segment's positions in turn, so its point count
            // equals the sum over the segments.
            Assert.Equal(cable.GetComponentsInChildren<CurveCalculation>().Sum(c => c.positions.Length), cable.Line.positionCount);

            // Pulls end0 out in 0.5 m steps to x = -3, so the cable grows to 3.5 m.
            for (int i = 1; i <= 6; i++)
            {
                end0.transform.position = new Vector3(-0.5f * i, 0, 0);
                Engine.Step(1);
            }
            Assert.Equal(5, cable.transform.childCount); // a new segment each time the end segment outgrows 1 m

            // Moving end0 to 0.4 m, only 0.1 m from end1, brings the child count back to three.
            end0.transform.position = new Vector3(0.4f, 0, 0);
            Engine.Step(2);
            Assert.Equal(3, cable.transform.childCount);
        }

        /// <summary>
        /// A 10 x 1 x 10 trigger box with 0.5 m cells on x and z and no snapping on y.
        /// </summary>
        static SnapGrid Grid()
        {
            Engine.BeginLoad();
            var go = new GameObject("grid");
            var zone = go.AddComponent<BoxCollider>();
            zone.isTrigger = true;
            zone.size = new Vector3(10, 1, 10);
            var grid = go.AddComponent<SnapGrid>();
            grid.snapX = grid.snapZ = true;
            grid.gridSizeX = grid.gridSizeZ = 0.5f;
            Engine.EndLoad();
            return grid;
        }

        /// <summary>
        /// Puts a 0.2 m part on layer 8 at the given point, with its holo and snap point, and the
        /// optional anchor as a child. It steps once so the hand and part are set up, then has the
        /// kinematic hand grab the part and steps again, so the part is held when the helper
        /// returns.
        /// </summary>
        static (SnapToGrid, SYLERIX_XR_Controller) HeldPart(Vector3 at, ComponentAnchorPoint anchor = null)
        {
            Engine.BeginLoad();
            var hand = new GameObject("hand").AddComponent<SYLERIX_XR_Controller>();
            hand.GetComponent<Rigidbody>().isKinematic = true;
            hand.transform.position = at;
            var go = new GameObject("part") { layer = 8 };
            go.transform.position = at;
            go.AddComponent<Rigidbody>().useGravity = false;
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
            var part = go.AddComponent<SnapToGrid>();
            part.snapHolo = new GameObject("holo");
            part.snapHolo.transform.position = at;
            part.snapPoint = go.transform;
            part.componentAnchorPoint = anchor;
            if (anchor != null) anchor.transform.SetParent(go.transform, false);
            Engine.EndLoad();
            Engine.Step(1);
            hand.Grab(part.GetComponent<Grabbable>());
            Engine.Step(1);
            return (part, hand);
        }

        [Fact]
        public void PartReleasedOverTheGridLandsOnTheNearestCell()
        {
            Grid();
            // (1.3, 0, 0.2) rounds to the nearest 0.5 m cell, which is (1.5, 0, 0).
            var (part, hand) = HeldPart(new Vector3(1.3f, 0, 0.2f));

            hand.Release();

            Assert.Equal(new Vector3(1.5f, 0, 0), part.transform.position);
        }

        static ComponentAnchorPoint Anchor(string name, IdentificationTag own, IdentificationTag partner, Vector3 at)
        {
            // belongingComponentTag is the anchor's own kind and canConnectWithComponentTag is the
            // kind it accepts. Each anchor gets a trigger box so the anchors can overlap.
            var anchor = Make<ComponentAnchorPoint>(name, ("belongingComponentTag", own), ("canConnectWithComponentTag", partner));
            anchor.gameObject.AddComponent<BoxCollider>().isTrigger = true;
            anchor.transform.position = at;
            return anchor;
        }

        [Fact]
        public void GridSnapsInItsOwnFrameAndRoundsOnlyTheYaw()
        {
            var grid = Grid();
            // The grid is turned 90° in yaw, so cells are counted in its local axes.
            grid.transform.rotation = Quaternion.Euler(0, 90, 0);
            grid.snapRotation = true;

            // The world point (0, 0.3, -1.3) snaps to -1.5 on z and keeps its height 0.3.
            Assert.True(Vector3.Distance(new Vector3(0, 0, -1.5f), grid.GetPositionOnGrid(new Vector3(0, 0.3f, -1.3f)) - new Vector3(0, 0.3f, 0)) < 1e-4f);
            // With snapRotation on, (10, 130, 5) becomes the grid's own (0, 90, 0): the tilt is
            // dropped and the 40° yaw offset rounds away. With it off, the rotation passes through
            // unchanged.
            Assert.True(Quaternion.Angle(Quaternion.Euler(0, 90, 0), grid.GetRotationOnGrid(Quaternion.Euler(10, 130, 5))) < 0.01f);
            grid.snapRotation = false;
            Assert.Equal(Quaternion.Euler(10, 130, 5), grid.GetRotationOnGrid(Quaternion.Euler(10, 130, 5)));
        }

        [Fact]
        public void AnchorConnectionWinsOverTheGridOnlyWithAFittingPartner()
        {
            var plugTag = Asset<IdentificationTag>("Plug");
            var socketTag = Asset<IdentificationTag>("Socket");
            Grid();
            // A socket near (3, 0, 3) that accepts plugs, turned 30° so the rotation check means
            // something.
            var socket = Anchor("socket", socketTag, plugTag, new Vector3(3.05f, 0, 3.1f));
            socket.transform.rotation = Quaternion.Euler(0, 30, 0);
            var (part, hand) = HeldPart(new Vector3(3, 0, 3), Anchor("plug", plugTag, socketTag, Vector3.zero));
            int snapped = 0;
            part.onSnapToAnchor.AddListener(() => snapped++);

            hand.Release();

            // On release the part takes the socket's exact position and rotation instead of a grid
            // cell. onSnapToAnchor fires once and the connection is logged.
            Assert.Equal(socket.transform.position, part.transform.position);
            Assert.True(Quaternion.Angle(socket.transform.rotation, part.transform.rotation) < 0.01f);
            Assert.Equal(1, snapped);
            Assert.Contains("KONNEKTIERE plug (Plug (Pritatec.IdentificationTag)) MIT socket (Socket (Pritatec.IdentificationTag))", Logs);

            // The stranger belongs to the socket kind and accepts only sockets, so plug2 does not
            // fit it.
            var stranger = Anchor("stranger", socketTag, socketTag, new Vector3(4, 0, -4));
            var (other, otherHand) = HeldPart(new Vector3(4, 0, -3.9f), Anchor("plug2", plugTag, socketTag, Vector3.zero));
            otherHand.Release();
            // (4, 0, -3.9) falls back to its nearest grid cell, (4, 0, -4).
            Assert.Equal(new Vector3(4, 0, -4), other.transform.position); // the plug does not take the stranger: grid cell
            Assert.True(stranger.TryConnectComponent(out _)); // while the stranger, which plugs connect to by their tag, takes the plug
            // An anchor with no partner in range reports failure and returns a pose with identity
            // rotation.
            Assert.False(Anchor("lone", plugTag, socketTag, new Vector3(-4, 0, -4)).TryConnectComponent(out Pose none));
            Assert.Equal(Pose.identity.rotation, none.rotation);
        }

        [Fact]
        public void TransformResetterPutsObjectsBackWhereTheyStarted()
        {
            var cube = new GameObject("cube");
            cube.transform.position = new Vector3(0, 1, 0);
            var resetter = Make<TransformResetter>("resetter", ("transforms", new[] { cube.transform }), ("useStartPositions", true));
            // The first step records the cube's start pose, (0, 1, 0) with no rotation, before it
            // is moved.
            Engine.Step(1);
            cube.transform.SetPositionAndRotation(new Vector3(5, 1, 0), Quaternion.Euler(0, 45, 0));

            resetter.DoReset();
            Engine.Step(1);

            Assert.Equal(new Vector3(0, 1, 0), cube.transform.position);
            Assert.Equal(Quaternion.identity, cube.transform.rotation);
        }

        [Fact]
        public void ResettersMoveToTargetsReleaseSnappedItemsAndUseSnapPointsOnlyWhereThere()
        {
            var target = new GameObject("target").transform;
            target.SetPositionAndRotation(new Vector3(2, 0, 2), Quaternion.Euler(0, 90, 0));
            var networked = new GameObject("networked");
            networked.AddComponent<NetworkObject>();
            networked.AddComponent<NetworkRigidbody>();
            networked.GetComponent<Rigidbody>().isKinematic = true;
            var gridless = new GameObject("gridless").transform;
            gridless.position = new Vector3(9, 0, 9);
            var field = Make<SnapField>("field");
            // The plug's grabbable points at its own rigidbody before the field snaps it in.
            var plug = Make<Rigidbody>("plug").gameObject.AddComponent<Snappable>();
            plug.Grabbable.connectedRigidbody = plug.GetComponent<Rigidbody>();
            var body = Make<Rigidbody>("body");
            body.isKinematic = true;
            Engine.Step(1);
            field.ExtSnapObject(plug);
            Engine.Step(1);
            Assert.Same(field, plug.CurrentSnapField);

            var toTarget = Make<TransformResetter>("toTarget", ("transforms", new[] { networked.transform, plug.transform }), ("targetTransforms", new[] { target, target }));
            // The gridless object has useSnapPoints but no snap point, so it has to stay at (9, 0,
            // 9) rather than move to the target.
            var bySnapPoint = Make<TransformResetter>("bySnapPoint", ("transforms", new[] { gridless }), ("targetTransforms", new[] { target }), ("useSnapPoints", true));
            var bodies = Make<RigidbodyResetter>("bodies", ("bodies", new[] { body }), ("targetTransforms", new[] { target }));
            Engine.Step(1);
            toTarget.DoReset();
            bySnapPoint.DoReset();
            bodies.DoReset();
            // Three steps after the resets: the networked kinematic object reaches the target, the
            // plug leaves its field so the field reports no item in place, and the rigidbody
            // resetter moves and turns the body onto the target.
            Engine.Step(3);

            Assert.Equal(target.position, networked.transform.position);
            Assert.Null(plug.CurrentSnapField);
            Assert.False(field.IsItemInPlace);
            Assert.Equal(new Vector3(9, 0, 9), gridless.position);
            Assert.Equal(target.position, body.transform.position);
            Assert.True(Quaternion.Angle(target.rotation, body.transform.rotation) < 0.01f);
        }

        /// <summary>
        /// A trigger zone with a 2 m box at the origin, set up with the given compare fields.
        /// </summary>
        static TriggerEvents Zone(params (string, object)[] fields)
        {
            var zone = Make<TriggerEvents>("zone", fields);
            var box = zone.gameObject.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = Vector3.one * 2;
            return zone;
        }

        /// <summary>
        /// A kinematic body with a 0.1 m sphere collider. With colliderOnChild the collider sits on
        /// a child object, so trigger events come from the child while the Identification sits on
        /// the parent body.
        /// </summary>
        static GameObject Mover(string name, Vector3 at, bool colliderOnChild = false)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<Rigidbody>().isKinematic = true;
            var holder = go;
            if (colliderOnChild) { holder = new GameObject(name + "Collider"); holder.transform.SetParent(go.transform, false); }
            holder.AddComponent<SphereCollider>().radius = 0.1f;
            return go;
        }

        [Fact]
        public void TriggerZoneRaisesEnterAndExitForTheNamedObject()
        {
            var zone = Zone(("compare", TriggerEvents.CompareMethod.NAME), ("triggerName", "Ball"), ("logEvents", true));
            var seen = new List<string>();
            zone.OnTriggerEnterEvent.AddListener(g => seen.Add("enter " + g.name));
            zone.OnTriggerExitEvent.AddListener(g => seen.Add("exit " + g.name));
            var ball = Mover("Ball", new Vector3(5, 0, 0));
            // The ball starts 5 m away, well outside the 2 m box, then enters and leaves in the
            // next two steps.
            Engine.Step(1);

            ball.transform.position = Vector3.zero;
            Engine.Step(1);
            ball.transform.position = new Vector3(5, 0, 0);
            Engine.Step(1);

            Assert.Equal(new[] { "enter Ball", "exit Ball" }, seen);
            Assert.Contains("Invoke on TriggerEnter for gameObject of name Ball.", Logs);
        }

        [Fact]
        public void TriggerZoneFiltersByInstanceIdentificationOnTheBodyAndUnityTag()
        {
            var key = Asset<IdentificationTag>("Key");
            var lockTag = Asset<IdentificationTag>("Lock");
            var keyBody = Mover("keyBody", new Vector3(5, 0, 0), colliderOnChild: true);
            keyBody.AddComponent<Identification>().ID = key;
            var lockBody = Mover("lockBody", new Vector3(5, 0, 0));
            lockBody.AddComponent<Identification>().ID = lockTag;
            var bare = Mover("bare", new Vector3(5, 0, 0));
            var tagged = Mover("tagged", new Vector3(5, 0, 0));
            tagged.tag = "Player";
            var seen = new List<string>();
            // Builds three zones, each matching by a different method: by identification tag, by a
            // specific object and by Unity tag.
            foreach (var (compare, field, value) in new (TriggerEvents.CompareMethod, string, object)[] {
                (TriggerEvents.CompareMethod.TAG, "idTag", key), (TriggerEvents.CompareMethod.GAMEOBJECT, "GameobjectToEnter", bare),
                (TriggerEvents.CompareMethod.GAMEOBJECT_TAG, "gameObjectTag", "Player") })
                Zone(("compare", compare), (field, value)).OnTriggerEnterEvent.AddListener(g => seen.Add(compare + " " + g.name));
            Engine.Step(1);

            // All four bodies enter all three zones together. The key body is matched through its
            // body although its collider is on a child, while the lock body matches nothing.
            foreach (var go in new[] { keyBody, lockBody, bare, tagged }) go.transform.position = Vector3.zero;
            Engine.Step(1);

            // Sorted, because the order in which zones raise their events is not fixed.
            Assert.Equal(new[] { "GAMEOBJECT bare", "GAMEOBJECT_TAG tagged", "TAG keyBody" }, seen.OrderBy(s => s).ToArray());
        }

        static InfoPopup Popup()
        {
            Engine.BeginLoad();
            var popup = new GameObject("popup").AddComponent<InfoPopup>();
            var root = new GameObject("root");
            root.transform.SetParent(popup.transform, false);
            var label = new GameObject("label").AddComponent<TextMeshPro>();
            label.transform.SetParent(root.transform, false);
            var background = new GameObject("background").AddComponent<SpriteRenderer>();
            background.transform.SetParent(root.transform, false);
            Set(popup, "root", root);
            // The field names must match the component's serialized fields exactly as spelled.
            Set(popup, "lable", label);
            Set(popup, "backgroundRenderer", background);
            Engine.EndLoad();
            Engine.Step(1);
            return popup;
        }

        [Fact]
        public void PopupShowsTheTextSizedToItForItsDuration()
        {
            var popup = Popup();
            var root = popup.transform.Find("root").gameObject;
            Assert.False(root.activeSelf);

            popup.ShowText("Hi", 2);
            Assert.True(root.activeSelf);
            Assert.Equal("Hi", root.GetComponentInChildren<TextMeshPro>().text);
            Engine.Step(1);
            // After one step the background height is 36 × 1.2 × 0.01 + 0.03 = 0.462.
            Assert.Equal(36 * 1.2f * 0.01f + 0.03f, root.GetComponentInChildren<SpriteRenderer>().size.y, 4);

            // A 2 s duration keeps the root active at 1.9 s and inactive by 2.1 s.
            Engine.Wait(1.9f);
            Assert.True(root.activeSelf);
            Engine.Wait(0.2f);
            Assert.False(root.activeSelf);
        }

        [Fact]
        public void PopupReplacesARunningTextAndHidesOnEmptyTextOrNoDuration()
        {
            var popup = Popup();
            var root = popup.transform.Find("root").gameObject;
            popup.ShowText("first", 1);
            Engine.Wait(0.5f);
            // At 1.5 s the first 1 s timer would already have hidden the popup; the root staying
            // active shows the second call replaced it.
            popup.ShowText("second", 3);
            Engine.Wait(1f);
            Assert.True(root.activeSelf); // the first timer no longer runs

            // Empty text hides the popup even with a duration, and a duration of 0 hides text that
            // was just shown.
            popup.ShowText("", 5);
            Assert.False(root.activeSelf);
            popup.ShowText("x", 5);
            popup.ShowText("x", 0);
            Assert.False(root.activeSelf);
        }

        [Fact]
        public void HoverLabelStaysWhileTheMouseIsOverAndHidesShortlyAfter()
        {
            var cam = new GameObject("cam") { tag = "MainCamera" }.AddComponent<Camera>();
            // The camera sits 5 m back on z, and the default camera orientation faces the collider
            // at the origin.
            cam.transform.position = new Vector3(0, 0, -5);
            Engine.BeginLoad();
            var label = new GameObject("label");
            var info = new GameObject("info").AddComponent<InfoObject>();
            info.gameObject.AddComponent<BoxCollider>();
            Set(info, "infoLabel", label);
            Engine.EndLoad();
            Engine.Step(1);
            Assert.False(label.activeSelf);

            // Points the mouse at the object; the label shows within 0.5 s.
            EngineInput.mousePosition = cam.WorldToScreenPoint(Vector3.zero);
            Engine.Wait(0.5f);
            Assert.True(label.activeSelf);
            // After the mouse moves away, the label is still visible at 0.1 s and is gone by 0.25
            // s.
            EngineInput.mousePosition = Vector3.zero;
            Engine.Wait(0.1f);
            Assert.True(label.activeSelf);
            Engine.Wait(0.15f);
            Assert.False(label.activeSelf);
        }

        [Fact]
        public void OfflineModeIsLoadedFromTheSavedSettingAndReadByTheStaticAccessor()
        {
            // The saved setting is in place before the config is created, so it is read on
            // creation.
            PlayerPrefs.SetInt("Spaces.OfflineMode", 1);
            var config = Make<SpacesConfig>("config");
            Assert.True(config.offlineMode);
            Assert.True(SpacesConfig.OfflineMode);

            config.SetOfflineMode(false);

            Assert.Contains("SetOfflineMode to: False", Logs);
            Assert.False(SpacesConfig.OfflineMode);
            // Turning the mode off also writes 0 back to the saved setting.
            Assert.Equal(0, PlayerPrefs.GetInt("Spaces.OfflineMode"));
        }

        [Fact]
        public void OfflineModeWithoutInstanceIsSavedAndASecondConfigRemovesItself()
        {
            // With no instance, SetOfflineMode still saves the value, so the static accessor reads
            // true after that config's object is destroyed.
            SpacesConfig.instance = null;
            new GameObject("loose").AddComponent<SpacesConfig>().SetOfflineMode(true);
            Object.DestroyImmediate(SpacesConfig.instance.gameObject);
            Assert.True(SpacesConfig.OfflineMode);

            var first = Make<SpacesConfig>("first");
            var second = Make<SpacesConfig>("second");
            Engine.Step(1);
            // When two configs exist, the first one stays the instance and the second one destroys
            // itself.
            Assert.Same(first, SpacesConfig.instance);
            Assert.True(second == null);
        }

        [Fact]
        public void SpinnerTurnsBySpeedPerSecondAndBillboardFacesAwayFromTheCamera()
        {
            // The spinner turns 90° per second on y; the upright billboard sits 2 m up.
            var spinner = Make<Rotate>("spinner", ("speed", new Vector3(0, 90, 0)));
            var board = Make<Billboard>("board");
            var upright = Make<Billboard>("upright", ("keepVertical", true));
            upright.transform.position = new Vector3(0, 2, 0);
            Engine.Step(1);
            // With no main camera the billboard keeps its identity rotation.
            Assert.Equal(Quaternion.identity, board.transform.rotation); // no camera yet
            var cam = new GameObject("cam") { tag = "MainCamera" }.AddComponent<Camera>();
            cam.transform.position = new Vector3(5, 0, 0);

            Engine.Wait(1f);

            // Besides the full second, one earlier 20 ms frame adds 90 × 0.02 = 1.8°, which makes
            // 91.8°.
            Assert.Equal(90f + 1.8f, spinner.transform.eulerAngles.y, 1);
            // With the camera at +x, the board's forward points along -x, away from the camera.
            // The upright board keeps its up close to vertical while facing the same way.
            Assert.True(Vector3.Distance(Vector3.left, board.transform.forward) < 1e-4f);
            Assert.True(Vector3.Distance(Vector3.up, upright.transform.up) < 0.5f && upright.transform.forward.x < -0.9f);
        }

        [Fact]
        public void QuizHolderListsItsQuestions()
        {
            var q1 = Asset<QuizData>("q1", ("QuizQuestion", "Q1"), ("QuizAnswers", new List<QuizData.QuizAnswer> { new QuizData.QuizAnswer { Answer = "A", IsCorrect = true } }));
            var q2 = Asset<QuizData>("q2", ("QuizQuestion", "Q2"));
            Make<QuizHolder>("holder", ("quizData", new[] { q1, q2 }));

            Engine.Step(1);

            // The holder logs each question in array order, and nothing else.
            Assert.Equal(new[] { "Q1", "Q2" }, Logs);
            Assert.True(q1.QuizAnswers[0].IsCorrect);
        }

        [Fact]
        public void SpeechClipAndVoiceProfileStartFromTheSameVoiceDefaults()
        {
            var clip = Asset<SpeechClip>("clip");
            var profile = Asset<VoiceProfile>("profile");

            // The clip defaults are seed 53227, similarity 0.693, stability 0.7 and speaker boost
            // on, and the profile has the same four defaults.
            Assert.Equal((53227, 0.693f, 0.7f, true), (clip.seed, clip.SimilarityBoost, clip.Stability, clip.SpeakerBoost));
            Assert.Equal((profile.seed, profile.SimilarityBoost, profile.Stability, profile.SpeakerBoost), (clip.seed, clip.SimilarityBoost, clip.Stability, clip.SpeakerBoost));
            Assert.Equal(("de-DE-Wavenet-C", 1.1f, "de-DE"), (profile.googleVoice, profile.speakingRate, profile.languageCode));
        }
    }
}
