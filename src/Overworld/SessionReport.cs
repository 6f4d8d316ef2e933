/*
 * OverworldAPI.AddBattleStats appends each report to ReceivedBattleStats, in arrival order.
 */
using System;
using System.Collections.Generic;

namespace UntamedTactics.Overworld.Domain.SessionReport
{
    /// <summary>
    /// End-of-battle report handed to the overworld.
    /// </summary>
    public class BattleStats
    {
        public double Duration { get; set; }
        public int ParleyUses { get; set; }
        public int HeroSwitches { get; set; }
        /// <summary>
        /// Starts as an empty list, so it can be enumerated without a null check.
        /// </summary>
        public List<Tuple<string, int>> AbilityCasts { get; set; } = new List<Tuple<string, int>>();
        public string EncounterName { get; set; }
    }
}
