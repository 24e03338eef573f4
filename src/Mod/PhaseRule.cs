/*
 * Defines ten named phase rules as an enum, and a SkipStep struct that pairs a State string with
 * an Event string.
 */
using System;
using Newtonsoft.Json;

namespace Encore
{
    internal enum PhaseRule
    {
        Trobbio,
        Cumulative,
        DirectFirst,
        DirectSecond,
        Vanilla,
        Pool,
        Dancers,
        BellEater,
        Lanterns,
        Single,
    }

    internal struct SkipStep
    {
        internal string State;
        internal string Event;
    }
}
