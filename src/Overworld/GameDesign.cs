using System.Collections.Generic;
using Nest.Core.Domain.Data;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;
using AbilityData = UntamedTactics.Domain.AbilityData;

namespace UntamedTactics.Overworld.Domain.GameDesign
{
    /// <summary>
    /// Design data of a unit. Its stats are attributes; ObjectFactory copies them onto the spawned unit.
    /// </summary>
    public class Unit : DataObject
    {
        public List<AbilityData> Abilities { get; set; } = new List<AbilityData>();
        /// <summary>
        /// Used instead of Abilities at difficulty 2 or more (not for heroes).
        /// </summary>
        public List<AbilityData> AbilitiesAdvanced { get; set; } = new List<AbilityData>();
        public AbilityData ReactAbility { get; set; }
        public AbilityData ReactAbilityAdvanced { get; set; }
        public List<Rune> Runes { get; set; } = new List<Rune>();
        public List<Rune> RunesAdvanced { get; set; } = new List<Rune>();
        public bool IsMoveable { get; set; } = true;
    }

    /// <summary>
    /// One enum for both vocabularies: BattleSetup uses the second name of each pair, Player the first.
    /// </summary>
    public enum WinCondition
    {
        KillTarget,
        DefeatSingle = KillTarget,
        KillTargetAndSurvive,
        SurviveUntilPlayerTurns = KillTargetAndSurvive,
        Escape,
        EscapeThroughTiles = Escape,
        EscapeAfterInteract,
        InteractAndEscape = EscapeAfterInteract,
        Rescue,
        SurviveUntilEscape = Rescue,
        Survive
    }

    public class StatusEffectInflict
    {
        /// <summary>
        /// Percent; 0 or less means always.
        /// </summary>
        public int InflictChance { get; set; }
        public DataObject StatusEffect { get; set; }
    }

    public class GameDesignData
    {
        public List<LootItem> AllLoot { get; set; } = new List<LootItem>();
    }
}
