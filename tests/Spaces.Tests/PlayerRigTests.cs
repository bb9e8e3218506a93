/*
 * Checks how the rig manager chooses and switches between desktop, mobile and VR rigs, how the
 * anchor manager reparents the local player into the active rig, and how a rig moves and turns
 * around its head. Rigs builds three inactive rigs and a manager whose private RigInfo entries are
 * filled in by reflection. A rig with no custom activator switches within the call, while
 * SlowActivator makes the VR switch take half a second, so a change can be observed while it is
 * still running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Melritec.Spaces.PlayerRig;
using Melritec.Spaces.Utils;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 024: choosing and switching the player rig, and moving the player through it.</summary>
    public class PlayerRigTests : EngineTest
    {
        [Fact]
        public void ManagerStartsTheDesktopRigWithoutAHeadsetAndTheAnchorsFollowTheActiveRig()
        {
            var (manager, desk, mobile, vr) = Rigs();
            Engine.BeginLoad();
            var anchors = new GameObject("anchors").AddComponent<SpacesRigAnchorManager>();
            var player = new GameObject("player").transform;
            var playerHead = new GameObject("playerHead").transform;
            playerHead.localPosition = new Vector3(0, 0.1f, 0);
            Set(anchors, "_localPlayerRoot", player);
            Set(anchors, "_localPlayerHead", playerHead);
            Engine.EndLoad();
            var seen = new List<string>();
            var transition = Get<Camera>(manager, "_transitionCamera").gameObject;
            manager.rigChangeStarted += (s, e) => seen.Add($"started {e.PreviousRig?.name}>{e.NextRig.name} {manager.CurrentState}");
            manager.rigChanged += (s, e) => seen.Add($"changed {manager.CurrentRig.name} {manager.CurrentState} camera {transition.activeSelf}");
            try
            {
                // No headset is active, so the first step starts the desktop rig. The start event
                // sees no previous rig and the DeactivateRig state; by the change event the
                // manager is Idle and the transition camera is off again.
                Engine.Step(1);
                Assert.Contains("Activating Rig desk", Logs);
                Assert.Equal(new[] { "started >desk DeactivateRig", "changed desk Idle camera False" }, seen);
                Assert.Equal(SpacesPlayerRigType.Desktop, manager.CurrentRigType);
                Assert.True(desk.gameObject.activeSelf && !mobile.gameObject.activeSelf && !vr.gameObject.activeSelf);
                // The anchors move the player root and head under the active rig's Root and Head,
                // keeping the head's local offset of 0.1 m.
                Assert.Same(desk.Root, player.parent);
                Assert.Same(desk.Head, playerHead.parent);
                Assert.Equal(new Vector3(0, 0.1f, 0), playerHead.localPosition);

                // Without a custom activator the mobile switch finishes inside the call, so the
                // desktop rig is already inactive.
                manager.ActivateMobileRig();
                Assert.Same(mobile, manager.CurrentRig);
                Assert.False(desk.gameObject.activeSelf);
                Assert.Same(mobile.Root, player.parent);
                manager.ActivateDesktopRig();
                // ActivateRigAuto returns the change it started, and after a manual switch to
                // mobile it picks mobile again instead of desktop.
                manager.ActivateMobileRig();
                Assert.Same(mobile, manager.ActivateRigAuto().NextRig); // the touch choice is kept

                EngineXR.headsetActive = true;
                manager.ActivateRigAuto();
                Assert.Same(vr, manager.CurrentRig); // a headset always wins
            }
            finally { manager.ActivateDesktopRig(); } // the touch choice is static: leave it off
        }

        [Fact]
        public void OnlyOneChangeRunsAtATimeAndTheCurrentRigCompletesAtOnce()
        {
            var (manager, desk, mobile, vr) = Rigs(withSlowVrActivator: true);
            Engine.Step(1);
            int events = 0;
            manager.rigChangeStarted += (s, e) => events++;
            // Asking for the rig that is already current returns a finished change and raises no
            // start event.
            var same = manager.ActivateRig(desk);
            Assert.True(same.IsComplete);
            Assert.Equal(0, events);

            // The slow activator keeps this change in the ActivateRig state for 0.5 s. Meanwhile a
            // second request returns the same running change and logs an error, the desktop
            // shortcut logs its own error, and the current rig type reads None.
            var running = manager.ActivateRig(vr);
            Assert.Equal(SpacesRigManagerBase.State.ActivateRig, manager.CurrentState);
            Assert.Same(running, manager.ActivateRig(mobile));
            Assert.Contains("Error: Rig change already in progress. Wait until it is complete, before calling ActivateRig again.", Logs);
            manager.ActivateDesktopRig();
            Assert.Contains("Error: Cannot activate rig. Activation already in progress", Logs);
            Assert.Equal(SpacesPlayerRigType.None, manager.CurrentRigType);
            // 0.6 s covers the activator's 0.5 s wait.
            Engine.Wait(0.6f);
            Assert.True(running.IsComplete);
            Assert.Same(vr, manager.CurrentRig);

            // A second manager only logs an error; the first one stays the Instance.
            var second = new GameObject("second").AddComponent<SpacesRigManager>();
            Assert.Contains(Logs, l => l.StartsWith("Error: Multiple singleton istances of type SpacesRigManager"));
            Assert.Same(manager, SpacesRigManager.Instance);
        }

        [Fact]
        public void TurningPivotsAroundTheHeadAndPlacingKeepsTheHeadOffset()
        {
            // The VR rig's root is at the origin and its head is at z 1. Turning 180° pivots about
            // the head, so the root swings to z 2 and the head stays where it was.
            var rig = Rig<SpacesVRPlayerRig>("vr", new Vector3(0, 1.6f, 1));
            rig.Rotation = Quaternion.Euler(0, 180, 0);
            Assert.Equal(new Vector3(0, 0, 2), rig.Root.position, new Near());
            Assert.Equal(new Vector3(0, 1.6f, 1), rig.HeadPosition, new Near());

            var desk = Rig<SpacesDesktopPlayerRig>("desk", new Vector3(0.3f, 1.6f, 0.2f));
            // PositionOnGround is the head projected to y 0. Setting it to (5, 0, 5) places the
            // root the head's (0.3, 0.2) offset back, at (4.7, 0, 4.8).
            Assert.Equal(new Vector3(0.3f, 0, 0.2f), desk.PositionOnGround, new Near());
            desk.PositionOnGround = new Vector3(5, 0, 5);
            Assert.Equal(new Vector3(4.7f, 0, 4.8f), desk.Root.position, new Near());
        }

        [Fact]
        public void SceneSingletonIsTheActiveRigOnly()
        {
            // Both rigs start active; Instance is whichever rig is active, and null when none is.
            var vr = Rig<SpacesVRPlayerRig>("vr", Vector3.zero);
            var desk = Rig<SpacesDesktopPlayerRig>("desk", Vector3.zero);
            desk.gameObject.SetActive(false);
            Assert.Same(vr, SceneSingleton<SpacesPlayerRig>.Instance);
            vr.gameObject.SetActive(false);
            Assert.Null(SceneSingleton<SpacesPlayerRig>.Instance);
            desk.gameObject.SetActive(true);
            Assert.Same(desk, SceneSingleton<SpacesPlayerRig>.Instance);
            Assert.NotNull(vr); // nothing was destroyed
        }

        // ---------------- helpers ----------------

        /// <summary>A rig whose root is its own object, with the camera (the head) at the given world point.</summary>
        static T Rig<T>(string name, Vector3 head) where T : SpacesPlayerRig
        {
            // The root is the rig object at the origin and the camera is its child, so the head
            // offset equals the world point given.
            Engine.BeginLoad();
            var go = new GameObject(name);
            var cam = new GameObject(name + "Camera").AddComponent<Camera>();
            cam.transform.SetParent(go.transform, false);
            cam.transform.position = head;
            var rig = go.AddComponent<T>();
            Set(rig, "_root", go.transform);
            Set(rig, "_head", cam.transform);
            Set(rig, "_camera", cam);
            Engine.EndLoad();
            return rig;
        }

        static (SpacesRigManager, SpacesPlayerRig desk, SpacesPlayerRig mobile, SpacesPlayerRig vr) Rigs(bool withSlowVrActivator = false)
        {
            var desk = Rig<SpacesDesktopPlayerRig>("desk", new Vector3(0, 1.7f, 0));
            var mobile = Rig<SpacesMobilePlayerRig>("mobile", new Vector3(0, 1.7f, 0));
            var vr = Rig<SpacesVRPlayerRig>("vr", new Vector3(0, 1.7f, 0));
            // All rigs start inactive, so the manager's first activation is what turns one on.
            foreach (var r in new SpacesPlayerRig[] { desk, mobile, vr }) r.gameObject.SetActive(false);
            Engine.BeginLoad();
            var go = new GameObject("rigManager");
            var manager = go.AddComponent<SpacesRigManager>();
            var transition = new GameObject("transition").AddComponent<Camera>();
            transition.gameObject.SetActive(false);
            Set(manager, "_transitionCamera", transition);
            Set(manager, "_desktopRig", Info(desk, null));
            Set(manager, "_mobileRig", Info(mobile, null));
            Set(manager, "_vrRig", Info(vr, withSlowVrActivator ? go.AddComponent<SlowActivator>() : null));
            Engine.EndLoad();
            return (manager, desk, mobile, vr);
        }

        /// <summary>
        /// RigInfo is a private nested type, so the entry is created and filled through reflection.
        /// With a null activator the manager switches the rig itself, which the tests show
        /// finishing within the call.
        /// </summary>
        static object Info(SpacesPlayerRig rig, PlayerRigActivator activator)
        {
            var t = typeof(SpacesRigManager).GetNestedType("RigInfo", BindingFlags.NonPublic);
            object info = Activator.CreateInstance(t);
            t.GetField("_rig", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(info, rig);
            t.GetField("_customActivator", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(info, activator);
            return info;
        }

        /// <summary>An activator that takes half a second to bring its rig up.</summary>
        public class SlowActivator : PlayerRigActivator
        {
            /// <summary>
            /// The rig stays hidden for half a second before it is shown, so the manager stays
            /// mid-change for that long.
            /// </summary>
            public override IEnumerator ActivateRig(SpacesPlayerRig rig, SpacesPlayerRig previousRig = null)
            {
                yield return new WaitForSeconds(0.5f);
                rig.gameObject.SetActive(true);
            }
            /// <summary>
            /// Deactivation finishes in the same frame.
            /// </summary>
            public override IEnumerator DeactivateRig(SpacesPlayerRig rig)
            {
                rig.gameObject.SetActive(false);
                yield break;
            }
        }

        /// <summary>
        /// Positions count as equal within 1e-4 m. Every vector hashes to 0, so two vectors counted
        /// equal never differ by hash.
        /// </summary>
        sealed class Near : IEqualityComparer<Vector3>
        {
            public bool Equals(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-4f;
            public int GetHashCode(Vector3 v) => 0;
        }
    }
}
