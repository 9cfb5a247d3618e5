/*
 * Plain data for a shared world journal: journal records, effect values, chain progress, and a
 * static record store. The store's Version counter rises on every change, so a reader can tell
 * that its cached view is out of date.
 */
using System;
using System.Collections.Generic;

namespace YggdrasilExchange
{
    internal sealed class WorldRecord
    {
        public int Id, Tick;
        public WKind Kind;
        public byte A;
        public int Amount;
        /// <summary>
        /// -1 means no causing record; otherwise this holds the Id of another record in the
        /// journal.
        /// </summary>
        public int Cause = -1;
        public long[] Actors = Array.Empty<long>();
        public string Name = "";
    }

    // An effect held as a log impact; Pct is the matching percentage.
    internal struct Fx
    {
        public int Stock;
        public double Imp;
        public double Pct => Math.Exp(Imp) - 1.0;
    }

    internal sealed class ChainProgress
    {
        public ChainType Type;
        public WorldRecord Cause;
        public double Have, Need;
        public int Deadline;
        public int Faction = -1;        // Raid: the enemy
    }

    internal static class WorldData
    {
        internal static int Version;
        internal static bool Synced;           // set once the journal has arrived
        internal static readonly List<WorldRecord> Records = new List<WorldRecord>();

        internal static void Clear()
        {
            Records.Clear();
            // Bumped rather than reset, so anything cached against the old Version also sees the
            // cleared store as a change.
            Version++;
            Synced = false;
        }
    }
}
