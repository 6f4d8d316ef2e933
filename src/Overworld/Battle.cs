/*
 * Holds the design-time data shapes that GameDataController fills from the data file: party heroes
 * with items, effects and level, minions with loot and spawn status effects, obstacles, and
 * CompositeEffectData, which pairs a trigger with conditions and effects. The classes hold data
 * only. The one piece of logic is EffectClone, which builds new condition, effect and modifier
 * objects, so changing a clone leaves the loaded definition untouched.
 */
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Domain.Data;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;

namespace UntamedTactics.Overworld.Domain.GameDesign.Battle
{
    /// <summary>
    /// A party hero. Its Id is the overworld hero id.
    /// </summary>
    public class Hero : Unit
    {
        /// <summary>
        /// Filled from the definition's Items names, each one resolved to an Item loot definition.
        /// </summary>
        public List<Item> Items { get; set; } = new List<Item>();
        /// <summary>
        /// Read straight from the definition's Effects list, or left empty when the definition has
        /// none.
        /// </summary>
        public List<CompositeEffectData> Effects { get; set; } = new List<CompositeEffectData>();
        /// <summary>
        /// Zero when the definition omits Level.
        /// </summary>
        public int Level { get; set; }
    }

    public class Minion : Unit
    {
        /// <summary>
        /// Deserialized from the definition's Loot property, and null when it is absent.
        /// </summary>
        public LootDrop Loot { get; set; }
        /// <summary>
        /// Status effects applied at spawn.
        /// </summary>
        public List<DataObject> StatusEffects { get; set; } = new List<DataObject>();
    }

    /// <summary>
    /// Each flag is false, and Health is 0, when the Obstacles definition omits it.
    /// </summary>
    public class Obstacle : DataObject
    {
        public bool Destructible { get; set; }
        public int Health { get; set; }
        public bool Movable { get; set; }
        public bool DisablesTile { get; set; }
        public bool IsUntargetable { get; set; }
    }

    /// <summary>
    /// A trigger, its conditions and the effects it runs (runes, hero effects, status effects).
    /// </summary>
    public class CompositeEffectData
    {
        /// <summary>
        /// The data file names these members as strings, read by JsonStringEnumConverter, so
        /// renaming a member breaks existing data.
        /// </summary>
        public enum TriggerType
        {
            None,
            OnStart,
            OnEnd,
            OnStartOfCombat,
            OnStartOfTurn,
            OnEndOfTurn,
            OnExtendDuration,
            OnReduceDuration,
            OnParley,
            OnCritical,
            OnReceiveCritical,
            OnDealingDamage,
            OnTakingDamage,
            OnHealingTarget,
            OnReceiveHeal,
            OnCastingSpell,
            OnApplyingAbility,
            OnInflictingStatusEffect,
            OnReceiveStatusEffect,
            OnDodge,
            OnTargetDodge,
            OnResist,
            OnTargetResist,
            OnKill,
            OnDeathPassive,
            OnTileChange
        }

        /// <summary>
        /// Also read from the data by name, so the member names are part of the file format.
        /// </summary>
        public enum ConditionType
        {
            Chance,
            AbilityTags,
            AbilityName,
            Stranger,
            Ally,
            Self,
            AdjacentToBearer,
            WithinRange,
            OutOfRange,
            TargetHasStatus,
            TargetDoesntHaveStatus,
            TargetHasBuff,
            Equal,
            LessThan,
            GreaterThan,
            IsBuff,
            IsDebuff,
            Name,
            TileType
        }

        /// <summary>
        /// Read from the data by name, like the trigger and condition types.
        /// </summary>
        public enum EffectType
        {
            UseAbilityOnSelf,
            UseAbilityOnUnit,
            UseAbilityOnRandomAdjacentTile,
            Modifier,
            StatusEffect,
            ApplyStatusEffectToUnit,
            ModifyTarget,
            ModifyPlayerHeroStats,
            DamageTarget,
            DamageTargetPercent,
            DamageTargetMagic,
            DamageTargetPhysical,
            DamageTargetMental,
            DamageSelf,
            DamageSelfPure,
            DamageSelfMagic,
            DamageSelfPhysical,
            DamageSelfMental,
            HealTarget,
            HealSelf,
            ChangeTileOfUnit,
            AwardGold,
            ModifyNextAbility,
            ModifySpecificAbility,
            ClearDebuff,
            ClearBuff,
            RemoveBuff,
            RemoveBuffSelf,
            StealLoot,
            StealBuffSelf,
            ClearDebuffSelf,
            ClearStatus,
            ModifyParleyMeter,
            ApplyToSelfOnSpecificAbilityUse,
            AdjustPowerToSelfPerStack,
            AdjustPowerToTargetPerStack,
            SwitchTeams
        }

        /// <summary>
        /// One condition and its integer and string arguments, copied field by field in
        /// EffectClone.
        /// </summary>
        public class ConditionSetup
        {
            public ConditionType Condition { get; set; }
            public int IntParameter { get; set; }
            public string StringParameter { get; set; }
        }

        /// <summary>
        /// One effect with its arguments. The data may set Modifiers to null, and EffectClone then
        /// gives the clone an empty list.
        /// </summary>
        public class EffectSetup
        {
            public EffectType Effect { get; set; }
            public List<ValueModifier> Modifiers { get; set; } = new List<ValueModifier>();
            public string AbilityParameter { get; set; }
            public string StringParameter { get; set; }
            public int IntParameter { get; set; }
            /// <summary>
            /// Scale the amount by the status effect's stacks.
            /// </summary>
            public bool BoolParameter { get; set; }
            public string StatusEffectParameter { get; set; }
            /// <summary>
            /// 0 keeps the status effect's default Duration; otherwise overrides it.
            /// </summary>
            public int StacksParameter { get; set; }
        }

        /// <summary>
        /// Set from the data file as it stands. Nothing here checks it for uniqueness.
        /// </summary>
        public string Name { get; set; }
        public TriggerType Trigger { get; set; }
        public List<ConditionSetup> Conditions { get; set; } = new List<ConditionSetup>();
        /// <summary>
        /// The list may hold null entries, and EffectClone keeps them as null instead of copying
        /// them.
        /// </summary>
        public List<EffectSetup> Effects { get; set; } = new List<EffectSetup>();

        /// <summary>
        /// A deep copy: each CompositeEffect stamps its own id on the modifiers.
        /// </summary>
        public CompositeEffectData EffectClone => new CompositeEffectData
        {
            Name = Name,
            Trigger = Trigger,
            Conditions = Conditions.Select(c => new ConditionSetup
            {
                Condition = c.Condition,
                IntParameter = c.IntParameter,
                StringParameter = c.StringParameter
            }).ToList(),
            Effects = Effects.Select(e => e == null ? null : new EffectSetup
            {
                Effect = e.Effect,
                Modifiers = (e.Modifiers ?? new List<ValueModifier>()).Select(CloneModifier).ToList(),
                AbilityParameter = e.AbilityParameter,
                StringParameter = e.StringParameter,
                IntParameter = e.IntParameter,
                BoolParameter = e.BoolParameter,
                StatusEffectParameter = e.StatusEffectParameter,
                StacksParameter = e.StacksParameter
            }).ToList()
        };

        /// <summary>
        /// Copies the attribute, amount, change type and Identifier into a new ValueModifier, so
        /// restamping the clone's Identifier leaves the definition's modifier unchanged.
        /// </summary>
        private static ValueModifier CloneModifier(ValueModifier m)
        {
            return new ValueModifier(m.Attribute, m.Amount, m.ChangeType) { Identifier = m.Identifier };
        }
    }
}
