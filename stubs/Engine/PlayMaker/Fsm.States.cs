// Stand-in for PlayMaker's state machine: states with actions and event transitions, entered and updated each frame, FINISHED once every action finished.
using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;

public partial class PlayMakerFSM
{
    static readonly List<PlayMakerFSM> live = new List<PlayMakerFSM>();

    static PlayMakerFSM()
    {
        // After the scripts' Update: an enabled machine starts in its first frame, then updates its active state.
        Engine.PreLateUpdate += () => { foreach (var m in live.ToArray()) if (m != null && m.isActiveAndEnabled) m.fsm.Run(m); };
        Engine.Resetting += live.Clear;
    }

    public FsmState[] FsmStates => fsm.States;
    public FsmVariables FsmVariables => fsm.Variables;
    public string ActiveStateName => fsm.ActiveStateName;

    public void SetState(string stateName) => fsm.SetState(stateName);

    internal override void EngineEnable() { if (!live.Contains(this)) live.Add(this); }
    internal override void EngineDestroy() => live.Remove(this);
}

namespace HutongGames.PlayMaker
{
    public partial class Fsm
    {
        [SerializeField] FsmState[] states = new FsmState[0];
        [Tooltip("Name of the state entered on start; the first state when empty.")]
        [SerializeField] string startState = "";
        [SerializeField] FsmVariables variables = new FsmVariables();
        [NonSerialized] PlayMakerFSM owner;
        [NonSerialized] FsmState activeState;
        [NonSerialized] bool started, finishedSent;

        public FsmState[] States { get => states; set => states = value; }
        public FsmVariables Variables => variables;
        public FsmState ActiveState => activeState;
        public string ActiveStateName => activeState != null ? activeState.Name : "";
        public bool Started => started;
        public GameObject GameObject => owner != null ? owner.gameObject : null;

        public static int GetStateIndex(Fsm fsm, FsmState state) => Array.IndexOf(fsm.states, state);

        internal void Run(PlayMakerFSM machine)
        {
            owner = machine;
            if (!started) Start();
            else Update();
        }

        /// <summary>Enters the start state.</summary>
        public void Start()
        {
            started = true;
            foreach (var s in states) s.Init(this);
            var first = Find(startState) ?? (states.Length > 0 ? states[0] : null);
            if (first != null) Enter(first);
        }

        /// <summary>Leaves the active state; the machine then rests until started again.</summary>
        public void Stop()
        {
            Exit();
            activeState = null;
        }

        public void Event(FsmEvent fsmEvent)
        {
            if (fsmEvent != null) Event(fsmEvent.Name);
        }

        /// <summary>Leaves the active state and enters the named one.</summary>
        public void SetState(string stateName)
        {
            var target = Find(stateName);
            if (target == null) { Debug.LogError($"{name}: no state '{stateName}'"); return; }
            if (!started) { started = true; foreach (var s in states) s.Init(this); }
            Exit();
            Enter(target);
        }

        partial void OnEvent(string eventName)
        {
            if (activeState == null) return;
            foreach (var t in activeState.Transitions)
                if (t.eventName == eventName) { SetState(t.toState); return; }
        }

        FsmState Find(string stateName) => Array.Find(states, s => s.Name == stateName && !string.IsNullOrEmpty(stateName));

        void Enter(FsmState state)
        {
            activeState = state;
            finishedSent = false;
            foreach (var a in state.Actions) a.Finished = false;
            foreach (var a in state.Actions)
            {
                if (!a.Enabled) continue;
                a.OnEnter();
                if (activeState != state) return;
            }
            CheckFinished(state);
        }

        void Update()
        {
            var state = activeState;
            if (state == null) return;
            foreach (var a in state.Actions)
            {
                if (!a.Enabled || a.Finished) continue;
                a.OnUpdate();
                if (activeState != state) return;
            }
            CheckFinished(state);
        }

        void Exit()
        {
            if (activeState == null) return;
            foreach (var a in activeState.Actions) if (a.Enabled) a.OnExit();
        }

        /// <summary>Once every enabled action of the state finished, the state sends FINISHED (once per entry).</summary>
        void CheckFinished(FsmState state)
        {
            if (finishedSent || state.ActiveAction != null) return;
            finishedSent = true;
            Event(FsmEvent.Finished);
        }
    }

    /// <summary>A state: its actions run while it is active; an event with a transition here moves the machine on.</summary>
    [Serializable]
    public class FsmState
    {
        [SerializeField] string name = "";
        [SerializeReference] FsmStateAction[] actions = new FsmStateAction[0];
        [SerializeField] FsmTransition[] transitions = new FsmTransition[0];
        [NonSerialized] Fsm fsm;

        public string Name { get => name; set => name = value; }
        public Fsm Fsm => fsm;
        public FsmStateAction[] Actions { get => actions; set => actions = value; }
        public FsmTransition[] Transitions { get => transitions; set => transitions = value; }
        /// <summary>The action the state waits on: the first enabled one not yet finished (null when all finished).</summary>
        public FsmStateAction ActiveAction => Array.Find(actions, a => a.Enabled && !a.Finished);

        internal void Init(Fsm owner)
        {
            fsm = owner;
            foreach (var a in actions) a.Init(this);
        }
    }

    [Serializable]
    public class FsmTransition
    {
        public string eventName = "";
        public string toState = "";
    }

    [Serializable]
    public class FsmEvent
    {
        [SerializeField] string name = "";

        public FsmEvent() { }
        public FsmEvent(string name) { this.name = name; }

        public string Name => name;
        public static FsmEvent Finished { get; } = new FsmEvent("FINISHED");
    }

    /// <summary>An action of a state: entered with the state, updated each frame until it finishes, exited with the state.</summary>
    public abstract class FsmStateAction
    {
        [SerializeField] bool enabled = true;
        [NonSerialized] FsmState state;

        public bool Enabled { get => enabled; set => enabled = value; }
        public bool Finished { get; internal set; }
        public FsmState State => state;
        public Fsm Fsm => state?.Fsm;
        public GameObject Owner => Fsm?.GameObject;

        public virtual void Reset() { }
        public virtual void OnEnter() { }
        public virtual void OnUpdate() { }
        public virtual void OnExit() { }

        public void Finish() => Finished = true;
        public void LogError(string text) => Debug.LogError(text);

        internal void Init(FsmState owner) => state = owner;
    }
}
