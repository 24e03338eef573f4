/*
 * Plain data holders with no behaviour: a BossDef carries per-boss settings and can point to a
 * PoolEnd and a DancersPlan, each a bundle of string names and lists.
 */
using System;
using HarmonyLib;

namespace Encore;

internal sealed class PoolEnd
{
    // the object and FSM to watch, and how the pool ends
    internal string Object, Fsm, Death, Event;
    internal string[] Checks;
}

internal sealed class DancersPlan
{
    internal string Scene, Object, Fsm, Dancer;
    internal string KickEvent, StunEvent, StartPrefix, StunState, KilledVar;
}

internal sealed class BossDef
{
    internal string Boss;
    internal PhaseRule Rule;
    internal int Phases;
    internal int TableLen;
    internal string[] Keys;
    internal string Object;
    internal PoolEnd End;
    internal DancersPlan Dancers;
}
