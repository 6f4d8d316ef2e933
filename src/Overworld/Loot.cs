using System.Collections.Generic;
using Nest.Core.Domain.Data;
using UntamedTactics.Overworld.Domain.GameDesign.Battle;
using AbilityData = UntamedTactics.Domain.AbilityData;

namespace UntamedTactics.Overworld.Domain.GameDesign.Loot
{
    public enum Rarity
    {
        Common,
        Uncommon,
        Rare,
        Epic
    }

    public class LootItem : DataObject
    {
        public int SellPrice { get; set; }
        public Rarity Rarity { get; set; }
    }

    /// <summary>
    /// Equipment that grants an ability.
    /// </summary>
    public class Item : LootItem
    {
        public AbilityData AbilityData { get; set; }
    }

    public class Rune : LootItem
    {
        public List<CompositeEffectData> Effects { get; set; } = new List<CompositeEffectData>();
    }

    /// <summary>
    /// Permanent stat changes for one hero.
    /// </summary>
    public class Tome : LootItem
    {
        public List<ValueModifier> Effects { get; set; } = new List<ValueModifier>();
    }

    /// <summary>
    /// Socketed into an ability; changes its attributes and may add a status effect.
    /// </summary>
    public class Gem : LootItem
    {
        public enum GemEffectType
        {
            CastRange,
            Cooldown,
            RandomTargetsCount,
            EffectRange,
            CritChance,
            CritDamage,
            MeleeRange,
            DamageMaxElemental,
            DamageMaxMental,
            DamageMaxPhysical,
            DamageMinElemental,
            DamageMinMental,
            DamageMinPhysical,
            HealMax,
            HealMin,
            Draw,
            DamageIncrease,
            AuraRange,
            PowerCost,
            PushAmount,
            PullAmount,
            Pierce,
            ClearsDebuffs,
            ClearsBuffs
        }

        public class GemEffect
        {
            /// <summary>
            /// Its name is the attribute key on the ability.
            /// </summary>
            public GemEffectType Type { get; set; }
            public int IntValue { get; set; }
            public bool BoolValue { get; set; }
        }

        public List<GemEffect> AppliedEffects { get; set; } = new List<GemEffect>();
        public StatusEffectInflict AppliedStatusEffect { get; set; }
    }

    public class Artefact : LootItem
    {
    }

    public class GoldLoot : LootItem
    {
    }

    public class UpgradeLoot : LootItem
    {
    }

    public class LootDrop
    {
        public enum LootDropType
        {
            Nothing,
            SpecificItem,
            RandomCommon,
            RandomGem,
            RandomRune,
            RandomItem,
            RandomEquipment,
            RandomGold,
            Artefact
        }

        public LootDropType LootType { get; set; }
        /// <summary>
        /// Percent; the drop happens when a roll of 0..99 is at or below it.
        /// </summary>
        public int BaseDropChance { get; set; }
        /// <summary>
        /// Which loot, for SpecificItem drops.
        /// </summary>
        public string SpecificLootId { get; set; }
    }
}
