/*
 * Runs a data-driven effect attached to a unit: a trigger type, a list of conditions and a list of
 * effects taken from CompositeEffectData, optionally bound to a StatusEffect whose stack count
 * scales some values. The constructor takes the data, SetOwner binds the owning unit and its
 * player's ObjectFactory, and game code then calls Trigger with whatever context the event
 * supplies. Trigger runs the matching filters over the shared Conditions list, applies each
 * non-null effect through TriggerEffect, and may expire the bound status effect. Modifiers and
 * ability inflicts added along the way are tagged with this object's Id and remembered, so
 * ClearEffect can strip them again.
 */
using Nest.Components.Grid;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using Nest.Core.Logging;
using Nest.Core.Util;
using UntamedTactics.Generation;
using System;
using System.Collections.Generic;
using System.Linq;
using UntamedTactics.Overworld.Domain.GameDesign;
using UntamedTactics.Overworld.Domain.GameDesign.Battle;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;

namespace UntamedTactics.Domain
{
    /// <summary>
    /// Marked serializable. The owner and factory references are only filled in by SetOwner after
    /// construction.
    /// </summary>
    [Serializable]
    public class CompositeEffect : NestObject
    {
        /// <summary>
        /// The unit carrying this effect. It is null until SetOwner runs, and TriggerEffect does
        /// nothing while it is null.
        /// </summary>
        public Unit UnitOwner;
        /// <summary>
        /// Unit credited as the origin of the effect. TriggerEffect sets it to UnitOwner on the
        /// first trigger if it is still null, so it stays set from then on.
        /// </summary>
        public Unit Source;
        public CompositeEffectData.TriggerType TriggerType;
        public List<CompositeEffectData.ConditionSetup> Conditions;
        public List<CompositeEffectData.EffectSetup> Effects;
        /// <summary>
        /// Entities that received modifiers or inflicts from this effect. An entity is appended on
        /// every trigger that touches it, so it can appear more than once. RemoveAllStatChanges
        /// walks this list.
        /// </summary>
        public List<NestObject> ModifiedEntities = new List<NestObject>();
        /// <summary>
        /// The exact StatusEffectInflict instances this effect appended to abilities. They are
        /// matched by Contains when they are removed again.
        /// </summary>
        private readonly List<StatusEffectInflict> addedInflicts = new List<StatusEffectInflict>();

        /// <summary>
        /// Falls back to the owner when no separate source was given.
        /// </summary>
        public Unit EffectSource { get => Source == null ? UnitOwner : Source; }
        /// <summary>
        /// Multiplier used by the stack-scaled effects. It is the bound status effect's stack
        /// count, or 1 when the effect is not tied to a status effect.
        /// </summary>
        private int Stacks { get => StatusEffect == null ? 1 : StatusEffect.Stacks; }

        /// <summary>
        /// Optional status effect this composite belongs to. It supplies Stacks and
        /// ExpiresOnTrigger, and its name is reported when the effect fires.
        /// </summary>
        internal StatusEffect StatusEffect;

        /// <summary>
        /// Kept for its Name, which is used in the trigger event when there is no StatusEffect.
        /// </summary>
        private CompositeEffectData originalData;
        /// <summary>
        /// Set by SetOwner and used to create abilities, status effects and buffs. The ability,
        /// status and inflict effects need it to be set.
        /// </summary>
        private ObjectFactory objectFactory;

        /// <summary>
        /// Builds a multi-line description: a header with Id, Name, owner, source and trigger type,
        /// then numbered conditions, the word "then", and numbered effects. It is used in the
        /// trigger log line.
        /// </summary>
        public override string ToString()
        {
            var result = string.Format("[CompositeEffect] #{0} ({1}) on Unit {2} from source {3}\n\t{4}\n", Id, Name, UnitOwner, Source, TriggerType);

            for (int i = 0; i < Conditions.Count; i++)
            {
                result += string.Format("\t{0}.\t{1}\n", i + 1, Conditions[i]);
            }
            result += "\tthen\n";

            for (int i = 0; i < Effects.Count; i++)
            {
                result += string.Format("\t{0}.\t{1}\n", i + 1, Effects[i]);
            }

            return result;
        }

        /// <summary>
        /// Works from data.EffectClone rather than data itself. Conditions and Effects are that
        /// returned object's lists, and TriggerEffect later writes modifier identifiers into them.
        /// </summary>
        public CompositeEffect(CompositeEffectData data, StatusEffect statusEffect)
        {
            originalData = data.EffectClone;
            StatusEffect = statusEffect;
            TriggerType = originalData.Trigger;
            Conditions = originalData.Conditions;
            Effects = originalData.Effects;
        }

        /// <summary>
        /// Must be called before triggering. The owner's player is cast with as, so if it is not a
        /// Player the ObjectFactory access throws a NullReferenceException.
        /// </summary>
        public void SetOwner(Unit unitOwner)
        {
            UnitOwner = unitOwner;
            objectFactory = (unitOwner.Owner.Player as Player).ObjectFactory;
        }

        /// <summary>
        /// Undoes the tracked stat changes. ModifiedEntities itself is not emptied here.
        /// </summary>
        public void ClearEffect()
        {
            RemoveAllStatChanges();
        }

        /// <summary>
        /// For each tracked entity, removes modifiers carrying this object's Id. For abilities, it
        /// also drops from AppliedStatusEffects any inflict this object added, leaving inflicts
        /// from other sources in place. Null entries are skipped.
        /// </summary>
        private void RemoveAllStatChanges()
        {
            ModifiedEntities.ForEach(m =>
            {
                if (m == null) return;
                Logger.Log($"[CompositeEffect] Removing modifiers with id {Id} given to {m}", Logger.LogLevel.Verbose);
                m.RemoveModifiersWithId(Id);
                (m as Ability)?.ValueOf<List<StatusEffectInflict>>(Ability.Attr.AppliedStatusEffects.ToString()).RemoveAll(addedInflicts.Contains);
            });
        }

        #region Trigger
        /// <summary>
        /// Each filter runs only when its context argument is supplied: non-null, or an amount
        /// other than the -1 sentinel, so an actual amount of -1 is never filtered. FilterGeneric
        /// runs on every call and comes last, so the Chance roll is only taken once the other
        /// filters have passed. Any failing filter ends the call before any effect runs or the
        /// status effect expires.
        /// </summary>
        public void Trigger(Ability ability = null, Unit unit=null, int amount=-1, StatusEffect statusEffect = null, Tile tile= null, params object[] parameters)
        {
            if (ability != null && !FilterAbility(ability)) return;
            if (unit != null && !FilterUnit(unit)) return;
            if (amount != -1 && !FilterAmount(amount)) return;
            if (statusEffect != null && !FilterStatusEffect(statusEffect)) return;
            if (tile != null && !FilterTile(tile)) return;
            if (!FilterGeneric()) return;

            Effects.ForEach(f =>
            {
                if (f == null) return;
                TriggerEffect(f, ability, unit, amount, statusEffect, tile, parameters);
            });

            // Expiry happens only after all effects have run, and only when the whole trigger
            // passed its filters.
            if (StatusEffect != null && StatusEffect.ExpiresOnTrigger)
                StatusEffect.Expire();
        }

        /// <summary>
        /// Rolls once per Chance condition, and every roll must pass. A condition passes when the
        /// roll is not above IntParameter, so a roll of 42 against 30 fails. Other condition types
        /// are ignored here.
        /// </summary>
        private bool FilterGeneric()
        {
            foreach (var condition in Conditions)
            {
                switch (condition.Condition)
                {
                    case CompositeEffectData.ConditionType.Chance:
                        var roll = RNG.Range(1, 101);
                        if (roll > condition.IntParameter) return false;
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// The first AbilityTags or AbilityName condition in the list decides the result, and later
        /// conditions are not checked. Tag and name comparisons ignore case. With no such condition
        /// the ability passes.
        /// </summary>
        private bool FilterAbility(Ability ability)
        {
            foreach (var condition in Conditions)
            {
                switch (condition.Condition)
                {
                    case CompositeEffectData.ConditionType.AbilityTags:
                        var tags = ability.ValueOf<List<string>>(Ability.Attr.Tags.ToString()).Select(t => t.ToLower());
                        return tags.Contains(condition.StringParameter.ToLower());
                    case CompositeEffectData.ConditionType.AbilityName:
                        return ability.Name.ToLower() == condition.StringParameter.ToLower();
                }
            }
            return true;
        }

        /// <summary>
        /// Evaluates one condition against a target unit using team Ids, unit Ids, grid distance
        /// and status effects. Condition types not listed here return true, so they never block a
        /// unit.
        /// </summary>
        private bool FilterConditionOnUnit(CompositeEffectData.ConditionSetup condition, Unit target)
        {
            switch (condition.Condition)
            {
                case CompositeEffectData.ConditionType.Stranger:
                    // The owning unit itself is excluded, even though it shares the owner's team Id.
                    return target.Owner.Id != UnitOwner.Owner.Id && target.Id != UnitOwner.Id;
                // As with Stranger, the owner itself is excluded.
                case CompositeEffectData.ConditionType.Ally:
                    return target.Owner.Id == UnitOwner.Owner.Id && target.Id != UnitOwner.Id;
                case CompositeEffectData.ConditionType.Self:
                    return target.Id == UnitOwner.Id;
                // Passes only at grid distance exactly 1 from the owner.
                case CompositeEffectData.ConditionType.AdjacentToBearer:
                    return target.coords.Value.GetHamiltonianDistance(UnitOwner.coords.Value) == 1;
                // For range 1 the check is whether the owner's tile is among the target tile's
                // AllNeighbours, rather than coordinate distance. For larger ranges it is distance
                // at most IntParameter, so range 3 accepts distance 3 but not 4.
                case CompositeEffectData.ConditionType.WithinRange:
                    var range = condition.IntParameter;
                    if (range == 1) return target.Tile.AllNeighbours.Any(t => t.Id == UnitOwner.Tile.Id);
                    return target.coords.Value.GetHamiltonianDistance(UnitOwner.coords.Value) <= range;
                // Status names are compared exactly, with case mattering.
                case CompositeEffectData.ConditionType.TargetHasStatus:
                    return target.StatusEffects.Any(s => s.Name == condition.StringParameter);
                case CompositeEffectData.ConditionType.TargetDoesntHaveStatus:
                    return !target.StatusEffects.Any(s => s.Name == condition.StringParameter);
                // Ignores StringParameter and passes if the target has any buff at all.
                case CompositeEffectData.ConditionType.TargetHasBuff:
                    return target.StatusEffects.Any(s => s.IsBuff);
                // Inclusive lower bound: with IntParameter 2, a target at distance 2 passes.
                case CompositeEffectData.ConditionType.OutOfRange:
                    return target.coords.Value.GetHamiltonianDistance(UnitOwner.coords.Value) >= condition.IntParameter;
            }
            return true;
        }

        /// <summary>
        /// Dead units are rejected before any condition is checked. Otherwise every condition must
        /// pass, and each result is logged.
        /// </summary>
        private bool FilterUnit(Unit unit)
        {
            if (!unit.IsAlive) return false;
            return Conditions.TrueForAll(c =>
            {
                var success = FilterConditionOnUnit(c, unit);
                Logger.Log($"[CompositeEffect] Effect condition {c.Condition}: {success}");
                return success;
            });
        }

        /// <summary>
        /// Every Equal, LessThan and GreaterThan condition must hold, and the comparisons are
        /// strict. With threshold 10, LessThan rejects an amount of 10 and GreaterThan accepts 11.
        /// </summary>
        private bool FilterAmount(int amount)
        {
            foreach (var condition in Conditions)
            {
                var threshold = condition.IntParameter;

                switch (condition.Condition)
                {
                    case CompositeEffectData.ConditionType.Equal:
                        if (amount != threshold) return false;
                        break;
                    case CompositeEffectData.ConditionType.LessThan:
                        if (amount >= threshold) return false;
                        break;
                    case CompositeEffectData.ConditionType.GreaterThan:
                        if (amount <= threshold) return false;
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// All status conditions must hold, so a list with both IsBuff and IsDebuff rejects every
        /// status effect. Name is an exact, case-sensitive match.
        /// </summary>
        private bool FilterStatusEffect(StatusEffect statusEffect)
        {
            foreach (var condition in Conditions)
            {
                switch (condition.Condition)
                {
                    case CompositeEffectData.ConditionType.IsBuff:
                        if (!statusEffect.IsBuff) return false;
                        break;
                    case CompositeEffectData.ConditionType.IsDebuff:
                        if (statusEffect.IsBuff) return false;
                        break;
                    case CompositeEffectData.ConditionType.Name:
                        if (statusEffect.Name != condition.StringParameter) return false;
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// The first TileType condition decides. The comparison ignores case and also accepts a
        /// substring, so the parameter "water" matches a tile type such as "DeepWater".
        /// </summary>
        private bool FilterTile(Tile tile)
        {
            foreach (var condition in Conditions)
            {
                switch (condition.Condition)
                {
                    case CompositeEffectData.ConditionType.TileType:
                        var type = condition.StringParameter;
                        return tile.Type.ToLower() == type.ToLower() || tile.Type.ToLower().Contains(type.ToLower());
                }
            }

            return true;
        }

        /// <summary>
        /// Applies one effect setup. Target is the supplied unit, or the owner when none is given.
        /// If the chosen case reports something happening, the owner raises OnUnitTriggerEffect at
        /// the end. Cases that exit with return, or find nothing to act on, raise no event.
        /// </summary>
        private void TriggerEffect(CompositeEffectData.EffectSetup effect, Ability ability = null, Unit unit = null, int amount = -1, StatusEffect statusEffect = null, Tile tile = null, params object[] parameters)
        {
            if (UnitOwner == null) return;

            var abilities = UnitOwner.Abilities;
            var target = unit ?? UnitOwner;
            if (Source == null) Source = UnitOwner;
            var src = Source ?? UnitOwner;
            var hasEffect = false;

            // Stamps this object's Id on the setup's modifiers before any case uses them, so
            // RemoveModifiersWithId(Id) can find them later.
            effect.Modifiers.ForEach(m => m.Identifier = Id);

            Logger.Log($"[CompositeEffect] Triggering effect {this}. Owner {UnitOwner}, Target {target}, Source {src} Stacks {Stacks}");
            switch (effect.Effect)
            {
                case CompositeEffectData.EffectType.UseAbilityOnSelf:
                    // A new default ability is generated from the parameter on each trigger.
                    var newAbility = objectFactory.GenerateDefaultAbility(effect.AbilityParameter);
                    UnitOwner.UseAbility(newAbility, UnitOwner.Tile);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.UseAbilityOnUnit:
                    var unitAbility = objectFactory.GenerateDefaultAbility(effect.AbilityParameter);
                    UnitOwner.UseAbility(unitAbility, target.Tile);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.UseAbilityOnRandomAdjacentTile:
                    var tileAbility = objectFactory.GenerateDefaultAbility(effect.AbilityParameter);
                    // Collects neighbours of neighbours, which covers tiles up to two steps out
                    // and can include the owner's own tile. These are de-duplicated, shuffled, and
                    // the first one with a free spot is taken.
                    var neighbour = UnitOwner.Tile.AllNeighbours.SelectMany(t => t.AllNeighbours).Distinct().Randomize().FirstOrDefault(t => (t as Tile).HasFreeSpot);
                    // With no free tile the method returns, so no ability is used and no event is
                    // raised.
                    if (neighbour == null) return;
                    hasEffect = true;
                    UnitOwner.UseAbility(tileAbility, neighbour as Tile);
                    break;
                case CompositeEffectData.EffectType.Modifier:
                    // Identifiers are set again inside the projection, and the owner is recorded
                    // so ClearEffect can remove these modifiers.
                    UnitOwner.AddModifiers(effect.Modifiers.Select(m => { m.Identifier = Id; return m; }).ToList());
                    ModifiedEntities.Add(UnitOwner);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.StatusEffect:
                    var selfStatus = objectFactory.GenerateDefaultStatusEffect(effect.StatusEffectParameter);
                    // A non-zero StacksParameter overrides the generated status effect's Duration.
                    // Zero keeps its default.
                    if (effect.StacksParameter != 0)
                        selfStatus.UpdateValue(StatusEffect.StatusAttr.Duration.ToString(), effect.StacksParameter);
                    UnitOwner.ApplyStatusEffect(selfStatus, UnitOwner);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.ApplyStatusEffectToUnit:
                    var unitStatus = objectFactory.GenerateDefaultStatusEffect(effect.StatusEffectParameter);
                    if (effect.StacksParameter != 0)
                        unitStatus.UpdateValue(StatusEffect.StatusAttr.Duration.ToString(), effect.StacksParameter);
                    target.ApplyStatusEffect(unitStatus, UnitOwner);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.ModifyTarget:
                    target.AddModifiers(effect.Modifiers.Select(m => { m.Identifier = Id; return m; }).ToList());
                    ModifiedEntities.Add(target);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.ModifyPlayerHeroStats:
                    // The overworld hero is looked up by the unit's OverworldId. First throws if
                    // no hero matches. These modifiers are not added to ModifiedEntities.
                    var hero = (UnitOwner.Owner.Player as Player).OverworldApi.Heroes.First(h => h.Id == UnitOwner.OverworldId);
                    hero.AddModifiers(effect.Modifiers.Select(m => { m.Identifier = Id; return m; }).ToList());
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.DamageTarget:
                    // When BoolParameter is set, the damage scales with Stacks: IntParameter 5
                    // with 3 stacks deals 15, otherwise 5. The Hero cast makes the call bind to
                    // ReceiveDamage as declared on Hero.
                    if (target is Hero) (target as Hero).ReceiveDamage(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, this, false, DamageType.Pure, DamageSourceType.StatusEffect, isPure: true);
                    else target.ReceiveDamage(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, this, false, DamageType.Pure, DamageSourceType.StatusEffect, isPure: true);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.DamageTargetPercent:
                    // Percentage of the target's maximum health. For example, MaxHealth 250 and
                    // IntParameter 10 gives 250 * 10 / 100 = 25.
                    var finalDamage = target.MaxHealth * effect.IntParameter / 100;
                    if (target is Hero) (target as Hero).ReceiveDamage(finalDamage, this, false, DamageType.Pure, DamageSourceType.StatusEffect, isPure: true);
                    else target.ReceiveDamage(finalDamage, this, false, DamageType.Pure, DamageSourceType.StatusEffect, isPure: true);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.ChangeTileOfUnit:
                    var tileType = effect.StringParameter;
                    // The string must name a Tile.TileType member, otherwise the case does
                    // nothing.
                    var parsed = Enum.TryParse(tileType, out Tile.TileType type);
                    if (!parsed) break;
                    // Returns without an event if the tile already has that type, or if the parsed
                    // type is None or Hidden.
                    if (target.Tile.Type == type.ToString() || type.ToString() == Tile.TileType.None.ToString() || type.ToString() == Tile.TileType.Hidden.ToString()) return;
                    target.Tile.Type = type.ToString();
                    // The tile's effect is regenerated so that it matches the new type.
                    target.Tile.TileEffect = (UnitOwner.Owner.Player as Player).ObjectFactory.GenerateTileEffectForTile(target.Tile);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.DamageTargetMagic:
                    // The stack-scaled magic damage carries an extra factor of 1.5 and is cast to
                    // int, which truncates. For example, 5 × 3 × 1.5 = 22.5 becomes 22, while 4 ×
                    // 3 × 1.5 gives 18.
                    if (target is Hero) (target as Hero).ReceiveDamage(effect.BoolParameter ? (int)(effect.IntParameter * Stacks * 1.5) : effect.IntParameter, this, false, DamageType.Elemental, DamageSourceType.StatusEffect);
                    else target.ReceiveDamage(effect.BoolParameter ? (int)(effect.IntParameter * Stacks * 1.5) : effect.IntParameter, this, false, DamageType.Elemental, DamageSourceType.StatusEffect);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.DamageTargetPhysical:
                    if (target is Hero) (target as Hero).ReceiveDamage(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, this, false, DamageType.Physical, DamageSourceType.StatusEffect);
                    else target.ReceiveDamage(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, this, false, DamageType.Physical, DamageSourceType.StatusEffect);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.DamageTargetMental:
                    if (target is Hero) (target as Hero).ReceiveDamage(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, this, false, DamageType.Mental, DamageSourceType.StatusEffect);
                    else target.ReceiveDamage(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, this, false, DamageType.Mental, DamageSourceType.StatusEffect);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.DamageSelfPure:
                    if (UnitOwner is Hero) (UnitOwner as Hero).ReceiveDamage(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, this, false, DamageType.Pure, DamageSourceType.StatusEffect, isPure: true);
                    else UnitOwner.ReceiveDamage(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, this, false, DamageType.Pure, DamageSourceType.StatusEffect, isPure: true);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.DamageSelfMagic:
                    if (UnitOwner is Hero) (UnitOwner as Hero).ReceiveDamage(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, this, false, DamageType.Elemental, DamageSourceType.StatusEffect);
                    else UnitOwner.ReceiveDamage(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, this, false, DamageType.Elemental, DamageSourceType.StatusEffect);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.DamageSelfPhysical:
                    if (UnitOwner is Hero) (UnitOwner as Hero).ReceiveDamage(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, this, false, DamageType.Physical, DamageSourceType.StatusEffect);
                    else UnitOwner.ReceiveDamage(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, this, false, DamageType.Physical, DamageSourceType.StatusEffect);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.DamageSelfMental:
                    if (UnitOwner is Hero) (UnitOwner as Hero).ReceiveDamage(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, this, false, DamageType.Mental, DamageSourceType.StatusEffect);
                    else UnitOwner.ReceiveDamage(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, this, false, DamageType.Mental, DamageSourceType.StatusEffect);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.HealTarget:
                    target.RestoreHealth(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, UnitOwner);
                    hasEffect = true;
                    break;
                // Same pure damage type as DamageSelfPure, but without the isPure flag.
                case CompositeEffectData.EffectType.DamageSelf:
                    if (UnitOwner is Hero) (UnitOwner as Hero).ReceiveDamage(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, this, false, DamageType.Pure, DamageSourceType.StatusEffect);
                    else UnitOwner.ReceiveDamage(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, this, false, DamageType.Pure, DamageSourceType.StatusEffect);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.HealSelf:
                    UnitOwner.RestoreHealth(effect.BoolParameter ? effect.IntParameter * Stacks : effect.IntParameter, UnitOwner);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.AwardGold:
                    var gold = effect.IntParameter;
                    (UnitOwner.Owner.Player as Player).OverworldApi.AwardGold(gold, true);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.ModifyNextAbility:
                    // These modifiers go to the owner's next-ability list and are not added to
                    // ModifiedEntities.
                    UnitOwner.AddNextAbilityModifiers(effect.Modifiers.Select(m => { m.Identifier = Id; return m; }).ToList());
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.ModifySpecificAbility:
                    // A non-empty StringParameter narrows the owner's abilities to those with that
                    // tag or that exact name. When it is empty, all of the owner's abilities are
                    // modified.
                    if (!string.IsNullOrEmpty(effect.StringParameter))
                    {
                        abilities = abilities.Where(a => a.CurrentTags.Contains(effect.StringParameter) || a.Name == effect.StringParameter).ToList();
                    }

                    // Each modified ability is tracked so its modifiers can be removed by Id.
                    abilities.ForEach(a => { a.AddModifiers(effect.Modifiers.Select(m => { m.Identifier = Id; return m; }).ToList()); ModifiedEntities.Add(a); });
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.ClearDebuff:
                    if (target.StatusEffects.Any(s => !s.IsBuff))
                    {
                        // One debuff is picked at random and cleared by its Id.
                        target.ClearStatusEffect(target.StatusEffects.Where(s => !s.IsBuff).Randomize().First().Id);
                        hasEffect = true;
                    }
                    break;
                case CompositeEffectData.EffectType.ClearBuff:
                    // Only one randomly chosen buff is cleared per trigger.
                    var buffsClear = target.StatusEffects.Where(s => s.IsBuff).ToList();
                    if (buffsClear.Any())
                    {
                        target.ClearStatusEffect(buffsClear.Randomize().First().Id);
                        hasEffect = true;
                    }
                    break;
                // Behaves the same as ClearBuff: one random buff on the target is cleared.
                case CompositeEffectData.EffectType.RemoveBuff:
                    var buffs = target.StatusEffects.Where(s => s.IsBuff).ToList();
                    if (buffs.Any())
                    {
                        target.ClearStatusEffect(buffs.Randomize().First().Id);
                        hasEffect = true;
                    }
                    break;
                case CompositeEffectData.EffectType.RemoveBuffSelf:
                    var buffsSelf = UnitOwner.StatusEffects.Where(s => s.IsBuff).ToList();
                    if (buffsSelf.Any())
                    {
                        UnitOwner.ClearStatusEffect(buffsSelf.Randomize().First().Id);
                        hasEffect = true;
                    }
                    break;
                case CompositeEffectData.EffectType.StealLoot:
                    // Only minions carry loot here. The loot is copied with ToList before the
                    // minion's list is cleared, so the player receives the items.
                    var minion = target as Minion;
                    if (minion != null && minion.Loot != null && minion.Loot.Any())
                    {
                        var loot = minion.Loot.ToList();
                        minion.Loot.Clear();
                        (UnitOwner.Owner.Player as Player).AddLoot(loot);
                        hasEffect = true;
                    }
                    break;
                case CompositeEffectData.EffectType.StealBuffSelf:
                    var stealBuffsSelf = target.StatusEffects.Where(s => s.IsBuff).ToList();
                    if (stealBuffsSelf.Any())
                    {
                        // The same status effect object is removed from the target and then
                        // applied to the owner.
                        var stolen = stealBuffsSelf.Randomize().First();
                        target.ClearStatusEffect(stolen.Id);
                        UnitOwner.ApplyStatusEffect(stolen, UnitOwner);
                        hasEffect = true;
                    }
                    break;
                case CompositeEffectData.EffectType.ClearDebuffSelf:
                    if (UnitOwner.StatusEffects.Any(s => !s.IsBuff))
                    {
                        UnitOwner.ClearStatusEffect(UnitOwner.StatusEffects.Where(s => !s.IsBuff).Randomize().First().Id);
                        hasEffect = true;
                    }
                    break;
                case CompositeEffectData.EffectType.ClearStatus:
                    // Every status effect on the owner with that name is removed. The list is
                    // snapshotted with ToList so that clearing does not enumerate a collection
                    // that may be changing.
                    var statusRemove = UnitOwner.StatusEffects.Where(s => s.Name == effect.StatusEffectParameter).ToList();
                    if (statusRemove.Any())
                    {
                        statusRemove.ForEach(e => UnitOwner.ClearStatusEffect(e.Id));
                        hasEffect = true;
                    }
                    break;
                case CompositeEffectData.EffectType.ModifyParleyMeter:
                    (UnitOwner.Owner.Player as Player).AddParleyMeterFill(effect.IntParameter);
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.ApplyToSelfOnSpecificAbilityUse:
                    // Uses the same tag-or-name narrowing as ModifySpecificAbility.
                    if (!string.IsNullOrEmpty(effect.StringParameter))
                    {
                        abilities = abilities.Where(a => a.CurrentTags.Contains(effect.StringParameter) || a.Name == effect.StringParameter).ToList();
                    }

                    abilities.ForEach(a =>
                    {
                        // A fresh inflict entry is appended on every trigger, so repeated triggers
                        // add further entries; ClearEffect removes them all.
                        var inflict = new StatusEffectInflict { InflictChance = effect.IntParameter, StatusEffect = objectFactory.GetDefaultBuff(effect.StatusEffectParameter) };
                        a.ValueOf<List<StatusEffectInflict>>(Ability.Attr.AppliedStatusEffects.ToString()).Add(inflict);
                        addedInflicts.Add(inflict);
                        ModifiedEntities.Add(a);
                    }); 
                    hasEffect = true;
                    break;
                case CompositeEffectData.EffectType.AdjustPowerToSelfPerStack:
                    // Power changes only apply to Hero units. For example, IntParameter 2 with 4
                    // stacks adjusts power by 8.
                    var heroSelfStackPower = UnitOwner as Hero;
                    if (heroSelfStackPower != null)
                    {
                        heroSelfStackPower.AdjustPower(effect.IntParameter * Stacks);
                        hasEffect = true;
                    }
                    break;
                case CompositeEffectData.EffectType.AdjustPowerToTargetPerStack:
                    var heroTargetStackPower = target as Hero;
                    if (heroTargetStackPower != null)
                    {
                        // Adjusts power by the stack count of the status effect passed to Trigger,
                        // or by 1 when none was passed.
                        heroTargetStackPower.AdjustPower(statusEffect?.Stacks ?? 1);
                        hasEffect = true;
                    }
                    break;
                case CompositeEffectData.EffectType.SwitchTeams:
                    UnitOwner.SwitchTeams();
                    break;
            }

            if (hasEffect)
            {
                // Reports the status effect's name when one is bound, otherwise the name from the
                // original data.
                UnitOwner.Trigger<Unit.OnUnitTriggerEffect>(UnitOwner.Id, StatusEffect == null ? originalData.Name : StatusEffect.Name);
            }
        }

        #endregion
    }
}
