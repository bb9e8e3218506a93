// Stand-in for PlayMaker's PlayMakerFSM component and its Fsm: holds the events sent to it (its states run in Fsm.States.cs).
using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;

public partial class PlayMakerFSM : MonoBehaviour
{
    [SerializeField] Fsm fsm = new Fsm();

    public Fsm Fsm => fsm;
    public string FsmName { get => fsm.Name; set => fsm.Name = value; }

    public void SendEvent(string eventName) => fsm.Event(eventName);
}

namespace HutongGames.PlayMaker
{
    [Serializable]
    public partial class Fsm
    {
        [SerializeField] string name = "FSM";
        [NonSerialized] readonly List<string> receivedEvents = new List<string>();

        public string Name { get => name; set => name = value; }
        /// <summary>Every event sent to this machine, in order.</summary>
        public IReadOnlyList<string> ReceivedEvents => receivedEvents;

        public void Event(string eventName)
        {
            receivedEvents.Add(eventName);
            OnEvent(eventName);
        }

        partial void OnEvent(string eventName);
    }
}
