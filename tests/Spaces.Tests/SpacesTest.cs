using System.Collections;
using System.Reflection;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Spaces.Common;
using UnityEngine;

namespace Spaces.Tests
{
    /// <summary>Base of the 017/018/019 tests: the player registry, global events and the checks' frame cache start empty.</summary>
    public abstract class SpacesTest : MelritecTest
    {
        protected SpacesTest()
        {
            SpacesPlayer.allPlayers = null;
            foreach (var f in typeof(GlobalEvents).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) f.SetValue(null, null);
            var cache = typeof(PritatecCheck).GetField("currentFrameCache", BindingFlags.Static | BindingFlags.NonPublic);
            ((IDictionary)cache.GetValue(null)).Clear();
        }

        // The README's desktop player: a mouse hand under the camera.
        protected static readonly string MouseHand = @"
" + MousePlayer("0,1,-3") + @"
new plug BoxCollider Rigidbody Grabbable
set plug.layer 8
set plug.Transform.localPosition -1,1,0
set plug.Rigidbody.useGravity false
set plug.Grabbable.connectedRigidbody plug
set plug.Grabbable.rbToApplyForceOn plug
";

        /// <summary>A GameObject with a PlayMakerFSM (and the other components) whose states are given before it starts.</summary>
        protected static PlayMakerFSM Machine(GameObject go, params FsmState[] states)
        {
            var fsm = go.GetComponent<PlayMakerFSM>() ?? go.AddComponent<PlayMakerFSM>();
            fsm.Fsm.States = states;
            return fsm;
        }

        /// <summary>A state with its actions and transitions "EVENT>Target".</summary>
        protected static FsmState State(string name, FsmStateAction[] actions, params string[] transitions) => new FsmState
        {
            Name = name, Actions = actions,
            Transitions = System.Array.ConvertAll(transitions, s => new FsmTransition { eventName = s.Split('>')[0], toState = s.Split('>')[1] }),
        };

        /// <summary>An action as the editor adds it (Reset gives its defaults), then set up.</summary>
        protected static T Act<T>(System.Action<T> setup) where T : FsmStateAction, new()
        {
            var a = new T();
            a.Reset();
            setup(a);
            return a;
        }

        protected static FsmGameObject Var(GameObject go) => new FsmGameObject { Value = go };
    }
}
