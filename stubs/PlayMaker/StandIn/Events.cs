// Stand-in for the host: the host's side of the FSMs. Not part of PlayMaker's API.
using System;

namespace HutongGames.PlayMaker.StandIn
{
    public static class Events
    {
        /// <summary>Raised when an event reaches a running FSM, before it follows the event's transition.</summary>
        public static event Action<Fsm, string> Raised;

        internal static void Raise(Fsm fsm, string eventName) => Raised?.Invoke(fsm, eventName);
    }
}
