/*
 * Models one battle ability whose settings live in the attribute store inherited from NestObject,
 * read through ValueOf and written through UpdateValue under the text of Attr names. The AI path
 * calls Weight, which checks CanUseOnTile, gathers EffectedTiles and adds ScoreSelf to a ScoreTile
 * value for each tile. The play path calls UseOnTile, which sets the cooldown, applies self
 * effects and power cost, then walks the affected tiles to transform, summon and hit placeables,
 * and finally spends a charge and lets damaged units react. Gems change the stored attributes in
 * place through ApplyGemEffects and RemoveCurrentGem. OriginalTile and reactUnits are set at the
 * start of UseOnTile and read by the damage, push and pull steps it calls, so those steps rely on
 * UseOnTile running first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Core;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using Nest.Core.Domain.Grid;
using Nest.Core.Loading;
using Nest.Core.Logging;
using Nest.Core.Rendering.GUIElements;
using Nest.Core.Util;
using Nest.Components.Grid;
using UntamedTactics.Generation;
using UntamedTactics.Overworld.Domain;
using UntamedTactics.Overworld.Domain.GameDesign;
using UntamedTactics.Overworld.Domain.GameDesign.Battle;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;
using Achievement = UntamedTactics.Overworld.Domain.Other.Achievement;
using UntamedTactics.Selectors;
using Attribute = Nest.Core.Domain.Data.Attribute;
using Gem = UntamedTactics.Overworld.Domain.GameDesign.Loot.Gem;
using GemEffectType = UntamedTactics.Overworld.Domain.GameDesign.Loot.Gem.GemEffectType;
using Obstacle = UntamedTactics.Domain.Obstacle;
using Tile = UntamedTactics.Domain.Tile;

namespace UntamedTactics.Domain
{
    public class Ability : NestObject, INestSerializable
    {
        /// <summary>
        /// Design-side identifier, also passed to the base constructor. UseOnTile logs it and the
        /// AbilityData conversion copies it to AbilityId, while Id is a separate per-instance value
        /// drawn from RNG.NextId.
        /// </summary>
        public readonly string StaticId;
        public int Id { get; }
        /// <summary>
        /// The casting unit. Almost every method reads it without a null check, so it must be set
        /// before the ability is scored, listed or used. Owner.Owner is the controlling side, and
        /// its Id decides friend or foe.
        /// </summary>
        public Unit Owner { get; set; }
        /// <summary>
        /// Turns left before reuse. UseOnTile sets it to Cooldown only when Cooldown is positive,
        /// and ReduceCooldown lowers it by one per call.
        /// </summary>
        public int CurrentCooldown { get; internal set; }
        /// <summary>
        /// Gem name kept as an attribute. A null or empty value is stored as an empty string, so
        /// reads always get a string. This is separate from currentGem, the object whose effects
        /// are applied.
        /// </summary>
        public string Gem { get => ValueOf<string>(Attr.Gem.ToString());
            set => UpdateValue(Attr.Gem.ToString(), string.IsNullOrEmpty(value) ? "" : value);
        }

        /// <summary>
        /// Built lazily by CreateSelector from TargetingPattern and Piercing. The Pierce gem case
        /// sets it back to null so that the next read builds it again.
        /// </summary>
        private ISelector castSelector;
        /// <summary>
        /// Tile chosen in the latest UseOnTile call. ApplyPush and ApplyPull use it as the point to
        /// push away from or pull toward.
        /// </summary>
        private Tile OriginalTile;
        /// <summary>
        /// Units damaged during the current UseOnTile. The list is recreated at the start of each
        /// use, ApplyDamage fills it, and the end of UseOnTile makes each one react.
        /// </summary>
        private List<Unit> reactUnits;

        public int Cooldown
        {
            get => ValueOf<int>(Attr.Cooldown.ToString());
            set => UpdateValue(Attr.Cooldown.ToString(), value);
        }

        public int Level
        {
            get => ValueOf<int>(Attr.Level.ToString());
            set => UpdateValue(Attr.Level.ToString(), value);
        }

        public PatternType TargetingPattern
        {
            get => ValueOf<PatternType>(Attr.PatternType.ToString());
        }

        /// <summary>
        /// The getter clamps the stored cost at zero, so a negative value from data or from a gem
        /// costs nothing. For example, a stored -2 reads as 0, and AdjustPower then receives 0.
        /// </summary>
        public int PowerCost
        {
            get
            {
                var res = ValueOf<int>(Attr.PowerCost.ToString());
                if (res < 0) res = 0;
                return res;
            }
            set
            {   
                value = ValueOf<int>(Attr.PowerCost.ToString());
            }
        }

        public int InitialCooldown => ValueOf<int>(Attr.InitialCooldown.ToString());

        /// <summary>
        /// Tag strings read by AbilityOnlyPushesOrPulls and by the Reaction and Obstacle check at
        /// the end of UseOnTile.
        /// </summary>
        public List<string> CurrentTags => ValueOf<List<string>>(Attr.Tags.ToString());

        /// <summary>
        /// Queen yields 0 and Line yields 2, whatever the stored CastRange is. An ability that
        /// moves the caster reaches one tile past the owner's Move, so a Move of 3 gives 4. Any
        /// other ability uses the stored CastRange, which gems can raise.
        /// </summary>
        public int CastRange
        {
            get
            {   
                if (TargetingPattern == PatternType.Queen)
                {
                    //the ability cast has to span the entire field
                    return 0;
                }
                if (TargetingPattern == PatternType.Line)
                {
                    return 2;
                }
                return ValueOf<bool>(Attr.MovesCaster.ToString()) ? Owner.ValueOf<int>(Unit.UnitAttr.Move.ToString()) + 1 : ValueOf<int>(Attr.CastRange.ToString());
            }
        }

        public int EffectRange => ValueOf<int>(Attr.EffectRange.ToString());

        /// <summary>
        /// Picked again on each read from CastRange, so a gem that changes CastRange also switches
        /// between the circle and square shapes on the next call.
        /// </summary>
        private ISelector RangeSelector => CastRange > 1 ? (ISelector)new CircleSelector() : new SquareSelector();

        /// <summary>
        /// Builds the selector on first read. If TargetingPattern were outside the three handled
        /// values, CreateSelector would leave the field null.
        /// </summary>
        private ISelector CastSelector
        {
            get
            {
                if (castSelector == null) CreateSelector();

                return castSelector;
            }
        }

        /// <summary>
        /// Keys for the attribute store, used as their ToString text. UpdateGemEffects writes
        /// through f.Type.ToString(), so gem effect types with the same text as an Attr name, such
        /// as CastRange or HealMax, change that same stored value.
        /// </summary>
        public enum Attr
        {
            PatternType,
            CastRange,
            Piercing,
            EffectRange,
            DamageMinPhysical,
            DamageMaxPhysical,
            DamageMinElemental,
            DamageMaxElemental,
            DamageMinMental,
            DamageMaxMental,
            NumberOfAttacksMin,
            NumberOfAttacksMax,
            HealMin,
            HealMax,
            HealSelfMin,
            HealSelfMax,
            StatusEffectsSelf,
            ClearsDebuffs,
            ClearsBuffs,
            TargetsEmptyTile,
            TargetsAllies,
            EffectsAllies,
            TargetsEnemies,
            EffectsEnemies,
            TargetsSelf,
            EffectsSelf,
            EffectsObstacles,
            CritChance,
            CritDamage,
            TileEffect,
            Cooldown,
            InitialCooldown,
            SummonedObstacle,
            SummonedUnit,
            RandomTargetsCount,
            Charges,
            Category,
            PushAmount,
            AppliedStatusEffects,
            PowerCost,
            MovesCaster,
            TeleportsCaster,
            PullAmount,
            SwapsPositions,
            GainGold,
            PureDamage,
            Gem,
            GemId,
            Tags,
            Level,
            WeaknessDamage,
            ClearsRandomBuff,
            ClearsRandomDebuff,
            TransformsTile
        }

        /// <summary>
        /// Circle uses the stored ranges. Line and Queen override CastRange, list reachable tiles
        /// as eight rays from CalculateLine, and use LineSelector in AvailableTilesToCast.
        /// </summary>
        public enum PatternType
        {
            Circle,
            Line,
            Queen
        }

        /// <summary>
        /// Keys read only by the AI scoring. ScoreBonus is added once when Weight comes out
        /// positive, and ScoreBonusPerEnemyUnit is added once for each enemy unit the ability would
        /// apply to.
        /// </summary>
        public enum AIAttr
        {
            ScoreBonus,
            ScoreBonusPerEnemyUnit
        }

        /// <summary>
        /// These names match the tag strings. AbilityOnlyPushesOrPulls compares the stored strings
        /// against its own literal list rather than against this enum.
        /// </summary>
        public enum Tags
        {
            Line,
            Range,
            Melee,
            Piercing,
            Damage,
            Physical,
            Elemental,
            Mental,
            Multiple,
            Heal,
            Cleanse,
            Summon,
            Charges,
            Push,
            Pull,
            Movement,
            Self,
            AoE,
            Transforms,
            Buff,
            Debuff,
            SummonUnit,
            SummonObstacle
        }

        /// <summary>
        /// The gem whose effects are currently added. RemoveCurrentGem subtracts that gem's effects
        /// through this reference, so only one gem's changes are tracked at a time.
        /// </summary>
        private Gem currentGem = null;
        /// <summary>
        /// Writes a default for most Attr keys so that later ValueOf reads find a value. By default
        /// the ability can target and affect everything, deals no damage or healing, and makes one
        /// attack. SummonedUnit and SummonedObstacle are not written, and HasAttribute on those
        /// keys is what turns summoning on.
        /// </summary>
        internal Ability(string staticId, int castRange = 3, int effectRange = 0) : base(null, staticId, null)
        {
            Id = RNG.NextId;
            StaticId = staticId;
            
            // Description is not an Attr member. The AbilityData conversion reads it by this
            // literal key.
            UpdateValue("Description", "");
            UpdateValue(Attr.PatternType.ToString(), PatternType.Circle);

            UpdateValue(Attr.CastRange.ToString(), castRange);
            UpdateValue(Attr.EffectRange.ToString(), effectRange);
            
            UpdateValue(Attr.DamageMaxElemental.ToString(), 0);
            UpdateValue(Attr.DamageMinElemental.ToString(), 0);
            
            UpdateValue(Attr.DamageMaxPhysical.ToString(), 0);
            UpdateValue(Attr.DamageMinPhysical.ToString(), 0);
            
            UpdateValue(Attr.DamageMaxMental.ToString(), 0);
            UpdateValue(Attr.DamageMinMental.ToString(), 0);
           
            UpdateValue(Attr.Piercing.ToString(), 0);
            
            UpdateValue(Attr.HealMin.ToString(), 0);
            UpdateValue(Attr.Cooldown.ToString(), 0);
            UpdateValue(Attr.InitialCooldown.ToString(), 0);
            UpdateValue(Attr.HealMax.ToString(), 0);
            
            UpdateValue(Attr.HealSelfMax.ToString(), 0);
            UpdateValue(Attr.HealSelfMin.ToString(), 0);
            
            UpdateValue(Attr.TargetsSelf.ToString(), true);
            UpdateValue(Attr.EffectsSelf.ToString(), true);
            UpdateValue(Attr.EffectsAllies.ToString(), true);
            UpdateValue(Attr.TargetsEmptyTile.ToString(), true);
            UpdateValue(Attr.RandomTargetsCount.ToString(), 0);
            UpdateValue(Attr.TargetsAllies.ToString(), true);
            UpdateValue(Attr.TargetsEnemies.ToString(), true);
            UpdateValue(Attr.EffectsEnemies.ToString(), true);
            UpdateValue(Attr.EffectsObstacles.ToString(), true);
            
            UpdateValue(Attr.ClearsDebuffs.ToString(), false);
            UpdateValue(Attr.ClearsBuffs.ToString(), false);
            UpdateValue(Attr.PureDamage.ToString(), false);
            
            // -1 means the ability is never used up, because UseOnTile counts down only positive
            // charges and removes the ability only at exactly 0.
            UpdateValue(Attr.Charges.ToString(), -1);
            UpdateValue(Attr.Category.ToString(), 1);
            UpdateValue(Attr.NumberOfAttacksMin.ToString(), 1);
            UpdateValue(Attr.NumberOfAttacksMax.ToString(), 1);
            
            UpdateValue(Attr.PushAmount.ToString(), 0);
            UpdateValue(Attr.CritChance.ToString(), 0);
            UpdateValue(Attr.CritDamage.ToString(), 0);
            UpdateValue(Attr.AppliedStatusEffects.ToString(), new List<StatusEffectInflict>());
            UpdateValue(Attr.StatusEffectsSelf.ToString(), new List<StatusEffectInflict>());

            UpdateValue(Attr.Gem.ToString(), "");
            UpdateValue(Attr.GemId.ToString(), "");
            UpdateValue(Attr.PowerCost.ToString(), 0);
            UpdateValue(Attr.MovesCaster.ToString(), false);
            UpdateValue(Attr.TeleportsCaster.ToString(), false);
            UpdateValue(Attr.SwapsPositions.ToString(), false);
            UpdateValue(Attr.GainGold.ToString(), false);
            UpdateValue(Attr.PullAmount.ToString(), 0);
            UpdateValue(Attr.Tags.ToString(), new List<string>());
            UpdateValue(Attr.Level.ToString(), 1);

            // None makes TransformTile return without touching the tile.
            UpdateValue(Attr.TransformsTile.ToString(), Tile.TileType.None);
        }

        /// <summary>
        /// Undoes the current gem by running the same effect list with addEffect false, then
        /// forgets the gem. With no gem set, it does nothing. ApplyGemEffects does not call this,
        /// so the earlier gem's changes stay unless this runs before a new gem is applied.
        /// </summary>
        public void RemoveCurrentGem()
        {
            if (currentGem == null) return;
            Logger.Log($"[Gem] Remove last Gem: {currentGem}");
            UpdateGemEffects(currentGem, false);
            currentGem = null;
        }

        /// <summary>
        /// Records the gem and adds its effects to the stored attributes. A null gem is ignored and
        /// leaves currentGem as it was.
        /// </summary>
        public void ApplyGemEffects(Gem gem)
        {
            if (gem == null) return;
            Logger.Log("[Gem] Applying gem " + gem.DisplayName + " to ability " + Name);

            currentGem = gem;
            UpdateGemEffects(gem);
        }

        /// <summary>
        /// Integer effects are added, or subtracted on removal, under the key named by the effect
        /// type. For example, a +2 CastRange gem on a base of 3 takes it to 5, and removing the gem
        /// returns it to 3. Bool effects are written directly, and removal writes the opposite of
        /// the gem's value rather than the value stored before. Any effect type not listed throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void UpdateGemEffects(Gem gem, bool addEffect = true)
        {
            if (gem.AppliedEffects != null && gem.AppliedEffects.Any())
            {
                gem.AppliedEffects.ForEach(f =>
                {
                    switch (f.Type)
                    {
                        case GemEffectType.CastRange:
                        case GemEffectType.Cooldown:
                        case GemEffectType.RandomTargetsCount:
                        case GemEffectType.EffectRange:
                        case GemEffectType.CritChance:
                        case GemEffectType.CritDamage:
                        case GemEffectType.MeleeRange:
                        case GemEffectType.DamageMaxElemental:
                        case GemEffectType.DamageMaxMental:
                        case GemEffectType.DamageMaxPhysical:
                        case GemEffectType.DamageMinElemental:
                        case GemEffectType.DamageMinMental:
                        case GemEffectType.DamageMinPhysical:
                        case GemEffectType.HealMax:
                        case GemEffectType.HealMin:
                        case GemEffectType.Draw:
                        case GemEffectType.DamageIncrease:
                        case GemEffectType.AuraRange:
                        case GemEffectType.PowerCost:
                        case GemEffectType.PushAmount:
                        case GemEffectType.PullAmount:
                            if(addEffect) UpdateValue(f.Type.ToString(), ValueOf<int>(f.Type.ToString()) + f.IntValue);
                            else UpdateValue(f.Type.ToString(), ValueOf<int>(f.Type.ToString()) - f.IntValue);
                            break;
                        case GemEffectType.Pierce:
                            // Line abilities read Piercing, so the gem's Pierce is written there; the
                            // line selector is made again to take it.
                            UpdateValue(Attr.Piercing.ToString(), addEffect ? f.BoolValue : !f.BoolValue);
                            castSelector = null;
                            break;
                        case GemEffectType.ClearsDebuffs:
                        case GemEffectType.ClearsBuffs:
                            if (addEffect) UpdateValue(f.Type.ToString(), f.BoolValue);
                            else UpdateValue(f.Type.ToString(), !f.BoolValue);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                });
            }

            // The stored list is copied with ToList, the new inflict is appended to the copy, and
            // the copy is stored back, so the stored list is replaced rather than edited in place.
            if (gem.AppliedStatusEffect != null)
            {
                var effects = ValueOf<List<StatusEffectInflict>>(Attr.AppliedStatusEffects.ToString()).ToList();
                Logger.Log($"[Gem] Adding status effect {gem.AppliedStatusEffect.StatusEffect.DisplayName} to ability {Name}. Existing effects: {effects.Count}");
                effects.Add(new StatusEffectInflict()
                {
                    InflictChance = gem.AppliedStatusEffect.InflictChance,
                    StatusEffect = gem.AppliedStatusEffect.StatusEffect
                });
                UpdateValue(Attr.AppliedStatusEffects.ToString(), effects);
            }
        }

        /// <summary>
        /// Appends without checking for duplicates, so a tag can appear more than once. Contains
        /// and AbilityOnlyPushesOrPulls give the same results with repeats.
        /// </summary>
        public void AddTags(List<string> tags)
        {
            var currentTags = ValueOf<List<string>>(Attr.Tags.ToString());
            currentTags.AddRange(tags);
            UpdateValue(Attr.Tags.ToString(), currentTags);
        } 
        
        public void AddTag(string tag)
        {
            var currentTags = ValueOf<List<string>>(Attr.Tags.ToString());
            currentTags.Add(tag);
            UpdateValue(Attr.Tags.ToString(), currentTags);
        }

        /// <summary>
        /// AI score for casting from origin at tile. A target that fails CanUseOnTile gets
        /// -1000000, which places it below ordinary options. Otherwise the self score and the score
        /// of each affected tile are added up, and ScoreBonus is added only when that sum is
        /// positive. For example, a self score of 0 and tiles scoring 40 and -10 give 30, and then
        /// the bonus is added.
        /// </summary>
        public double Weight(Tile origin, Tile tile)
        {
          
          
            if (!CanUseOnTile(origin, tile)) return -1000000;

            double score = 0;

            score += ScoreSelf();

            var tiles = EffectedTiles(origin, tile);

            // When the ability can't target empty tiles, only tiles holding a unit are scored, so
            // empty tiles in the area don't add ScoreTile's -100000 penalty.
            if (!ValueOf<bool>(Attr.TargetsEmptyTile.ToString()))
            {
                tiles = tiles.Where(t => t.Placeables.OfType<Unit>().Any()).ToList();
            }

            if (tiles.Any())
            {
                tiles.ForEach(t => { score += ScoreTile(t); });
            }

            if (score > 0) score += ValueOf<double>(AIAttr.ScoreBonus.ToString());

            return score;
        }

        /// <summary>
        /// Values self-healing as the midpoint of the heal range, capped at the owner's missing
        /// health. For example, HealSelf 4 to 10 on an owner missing 5 health counts 5 points, not
        /// 7. Each self status effect adds AIScore_StatusEffect if it is beneficial and subtracts
        /// it otherwise, without regard to its inflict chance.
        /// </summary>
        private double ScoreSelf()
        {
            double score = 0;
            var minHeal = ValueOf<int>(Attr.HealSelfMin.ToString());
            var maxHeal = ValueOf<int>(Attr.HealSelfMax.ToString());

            if (maxHeal > 0)
            {
                var missingHealth = Owner.MaxHealth - Owner.Health;
                var minMaxHeal = minHeal + (maxHeal - minHeal) / 2.0;
                var existingHeal = Math.Min(minMaxHeal, missingHealth);
                score += existingHeal * GlobalSettings.AIScore_HealPoint;
            }

            if (HasAttribute(Attr.StatusEffectsSelf.ToString()))
            {
                var se = ValueOf<List<StatusEffectInflict>>(Attr.StatusEffectsSelf.ToString());

                if (se != null && se.Any())
                {
                    se.ForEach(b =>
                    {
                        score += b.StatusEffect.ValueOf<bool>(StatusEffect.StatusAttr.IsBeneficial.ToString()) ? GlobalSettings.AIScore_StatusEffect : -GlobalSettings.AIScore_StatusEffect;
                    });
                }
            }

            return score;
        }

        /// <summary>
        /// Scores one affected tile. A tile with an obstacle or an interactable subtracts
        /// double.MaxValue and returns at once, which sinks the whole Weight. A unit summon returns
        /// its summon score on a safe tile without scoring the units there. On a tile with a
        /// damaging effect, the score drops to -20000 and the unit scoring below still runs.
        /// </summary>
        private double ScoreTile(Tile tile)
        {
            double score = 0;

            if (tile.Placeables.OfType<Obstacle>().Any())
            {
                score -= double.MaxValue;
                return score;
            }

            if (tile.Placeables.OfType<Interactable>().Any())
            {
                score -= double.MaxValue;
                return score;
            }
            
            if (HasAttribute(Attr.SummonedUnit.ToString()))
            {
                score += GlobalSettings.AIScore_SummonUnit;
                if (tile.TileEffect != null && tile.TileEffect.IsDamaging)
                {
                    score = -20000;
                }
                else return score;
            }

            var units = tile.Placeables.OfType<Unit>().ToList();

            // A tile with no units scores -100000 unless the ability summons a unit. In that case
            // the tile reaches here only when its effect is damaging, and it keeps its -20000.
            if (units.Count == 0 && !HasAttribute(Attr.SummonedUnit.ToString()))  return -100000;
                  

            // Units the ability would not apply to are skipped. Each damage type is scored by the
            // midpoint of its range scaled by the unit's resistance: Weak 2.5x, Strong 0.5x,
            // Immune 0. On friendly units, damage and kills count at -2x, and healing counts at 1x
            // for friends and -2x for enemies.
            units.ForEach(u =>
            {
                var isFriendly = IsFriendly(u);

                if (!ShouldApply(u)) return;

                if (!isFriendly)
                {
                    score += ValueOf<double>(AIAttr.ScoreBonusPerEnemyUnit.ToString());
                }

                //PHYSICAL
                var physicalResist = (ResistanceLevel) u.ValueOf<int>(Unit.UnitAttr.ResistPhysical.ToString());
                var elementalResist = (ResistanceLevel) u.ValueOf<int>(Unit.UnitAttr.ResistElemental.ToString());
                var mentalResist = (ResistanceLevel) u.ValueOf<int>(Unit.UnitAttr.ResistMental.ToString());

                var physicalMin = ValueOf<int>(Attr.DamageMinPhysical.ToString());
                var physicalMax = ValueOf<int>(Attr.DamageMaxPhysical.ToString());
                var physicalMinMax = (physicalMin + physicalMax) / 2.0;

                switch (physicalResist)
                {
                    case ResistanceLevel.Weak:
                        physicalMinMax *= 2.5;
                        break;
                    case ResistanceLevel.Strong:
                        physicalMinMax *= 0.5;
                        break;
                    case ResistanceLevel.Immune:
                        physicalMinMax = 0;
                        break;
                }

                // Each damage type checks for a kill separately against current health, so two
                // types that could each kill add the killing-blow score twice. For example,
                // physical 6 to 10 gives 8, and a Weak target raises it to 20; against 15 health,
                // that counts as a kill.
                if (u.Health - physicalMinMax <= 0) score += GlobalSettings.AIScore_KillingBlow * (isFriendly ? -2 : 1);

                score += physicalMinMax * GlobalSettings.AIScore_DamagePoint * (isFriendly ? -2 : 1);

                //ELEMENTAL
                var elementalMin = ValueOf<int>(Attr.DamageMinElemental.ToString());
                var elementalMax = ValueOf<int>(Attr.DamageMaxElemental.ToString());
                var elementalMinMax = (elementalMin + elementalMax) / 2.0;

                switch (elementalResist)
                {
                    case ResistanceLevel.Weak:
                        elementalMinMax *= 2.5;
                        break;
                    case ResistanceLevel.Strong:
                        elementalMinMax *= 0.5;
                        break;
                    case ResistanceLevel.Immune:
                        elementalMinMax = 0;
                        break;
                }

                if (u.Health - elementalMinMax <= 0) score += GlobalSettings.AIScore_KillingBlow * (isFriendly ? -2 : 1);
                score += elementalMinMax * GlobalSettings.AIScore_DamagePoint * (isFriendly ? -2 : 1);

                //MENTAL
                var mentalMin = ValueOf<int>(Attr.DamageMinMental.ToString());
                var mentalMax = ValueOf<int>(Attr.DamageMaxMental.ToString());
                var mentalMinMax = (mentalMin + mentalMax) / 2.0;

                switch (mentalResist)
                {
                    case ResistanceLevel.Weak:
                        mentalMinMax *= 2.5;
                        break;
                    case ResistanceLevel.Strong:
                        mentalMinMax *= 0.5;
                        break;
                    case ResistanceLevel.Immune:
                        mentalMinMax = 0;
                        break;
                }

                if (u.Health - mentalMinMax <= 0) score += GlobalSettings.AIScore_KillingBlow * (isFriendly ? -2 : 1);

                score += mentalMinMax * GlobalSettings.AIScore_DamagePoint * (isFriendly ? -2 : 1);

                //HEAL
                var healMin = ValueOf<int>(Attr.HealMin.ToString());
                var healMax = ValueOf<int>(Attr.HealMax.ToString());
                var healMinMax = (healMin + healMax) / 2.0;
                // Healing is capped at missing health, so a unit at full health adds nothing. For
                // example, heal 2 to 6 on a unit missing 3 gives min(4, 3) = 3 points.
                var restoredHealth = Math.Min(healMinMax, u.MaxHealth - u.Health);
                score += restoredHealth * GlobalSettings.AIScore_HealPoint * (isFriendly ? 1 : -2);

                //PUSH
                var push = ValueOf<int>(Attr.PushAmount.ToString());
                // Push is scored per point of push amount, as a gain against enemies and a loss
                // against friends. Where the unit would land is not considered.
                score += push * GlobalSettings.AIScore_PushPoint * (isFriendly ? -1 : 1);

                //CLEANSE
                var clearsDebuffs = ValueOf<bool>(Attr.ClearsDebuffs.ToString());

                // Cleansing counts the harmful effects of a friendly target. An enemy always costs a
                // flat 20000.
                if(clearsDebuffs) score += isFriendly ? u.StatusEffects.Count(s => !s.IsBeneficial) * 6000 : -20000;


                //STATUS
                var status = ValueOf<List<StatusEffectInflict>>(Attr.AppliedStatusEffects.ToString());

                // Each applied effect is weighted by its Stacks value. Beneficial effects score as
                // a gain on friends and a loss on enemies, and harmful effects the other way
                // round, without regard to inflict chance. For example, a beneficial effect with 2
                // stacks on an enemy gives -2 x AIScore_StatusEffect.
                if (status != null && status.Any())
                {
                    status.ForEach(b =>
                    {
                        var stacks = b.StatusEffect.ValueOf<int>(StatusEffect.StatusAttr.Stacks.ToString());

                        score += b.StatusEffect.ValueOf<bool>(StatusEffect.StatusAttr.IsBeneficial.ToString()) ? isFriendly ? GlobalSettings.AIScore_StatusEffect * stacks : -GlobalSettings.AIScore_StatusEffect * stacks : isFriendly ? -GlobalSettings.AIScore_StatusEffect * stacks : GlobalSettings.AIScore_StatusEffect * stacks;
                    });
                }
            });

            return score;
        }

        /// <summary>
        /// A unit is friendly when its controlling side has the same Id as the caster's side.
        /// </summary>
        private bool IsFriendly(NestObject c)
        {
            return c.Owner.Id == Owner.Owner.Id;
        }

        /// <summary>
        /// Minions are first limited to CastRange by grid distance, so a minion's Queen ability,
        /// with CastRange 0, passes only at distance 0. After that, Line and Queen accept any tile.
        /// A caster-moving ability needs a path of at most Move + 1 steps, which matches the
        /// CastRange it reports. A teleporting ability needs a tile the owner can move to. Every
        /// remaining case ends in ShouldTarget.
        /// </summary>
        public virtual bool CanUseOnTile(Tile origin, Tile tile)
        {
            if (Owner is Minion)
            {
                var dist = Pathfinder.GetHamiltonianDistance(origin.Coordinates, tile.Coordinates);

                if (dist > CastRange) return false;
            }

            if (TargetingPattern == PatternType.Queen)
            {
                return true;
            }

            if (TargetingPattern == PatternType.Line)
            {
                return true;
            }

            if (ValueOf<bool>(Attr.MovesCaster.ToString()))
            {
                var path = Owner.GetPathTo(tile);
                return !(path == null || path.Count > Owner.ValueOf<int>(Unit.UnitAttr.Move.ToString()) + 1);
            }
            else
            {
                if (ValueOf<bool>(Attr.TeleportsCaster.ToString()))
                    if (!Owner.CanMoveTo(tile))
                        return false;
            }

            return ShouldTarget(tile);
        }

        /// <summary>
        /// Piercing is read only here, so the line selector keeps that value until castSelector is
        /// cleared, which the Pierce gem case does.
        /// </summary>
        private void CreateSelector()
        {
            switch (TargetingPattern)
            {
                case PatternType.Queen:
                    castSelector = new QueenSelector();
                    break;
                case PatternType.Line:
                    castSelector = new LineSelector { HasPiercing = ValueOf<int>(Attr.Piercing.ToString()) > 0 };
                    break;
                case PatternType.Circle:
                    castSelector = new CircleSelector();
                    break;
            }
        }

        /// <summary>
        /// Line and Queen abilities list the tiles of eight rays from CalculateLine, which never
        /// include the origin. Other patterns ask RangeSelector for tiles within CastRange of the
        /// origin and pass the TargetsSelf flag along.
        /// </summary>
        public List<Tile> ReachableTiles(Tile origin)
        {
            if (TargetingPattern == PatternType.Line || TargetingPattern == PatternType.Queen)
            {
                List<Tile> reachable = new List<Tile>();
                reachable.AddRange(CalculateLine(origin, Direction.Right));
                reachable.AddRange(CalculateLine(origin, Direction.Bottom));
                reachable.AddRange(CalculateLine(origin, Direction.BottomLeft));
                reachable.AddRange(CalculateLine(origin, Direction.BottomRight));
                reachable.AddRange(CalculateLine(origin, Direction.Top));
                reachable.AddRange(CalculateLine(origin, Direction.TopLeft));
                reachable.AddRange(CalculateLine(origin, Direction.TopRight));
                reachable.AddRange(CalculateLine(origin, Direction.Left));
                return reachable;
            }
            return RangeSelector.Select(origin, origin, CastRange, CastRange, ValueOf<bool>(Attr.TargetsSelf.ToString())).ToList();
        }

        /// <summary>
        /// Walks EffectRange + 1 tiles from the origin, not CastRange. It stops at the edge of the
        /// grid, and without piercing it stops after the first tile with no free spot, keeping that
        /// blocking tile in the list. For example, EffectRange 2 walks up to 3 tiles; if the second
        /// tile is occupied and there is no piercing, two tiles are returned.
        /// </summary>
        private List<Tile> CalculateLine(Tile origin, Direction direction)
        {
            var distance = ValueOf<int>(Attr.EffectRange.ToString()) + 1;
            var piercing = ValueOf<int>(Attr.Piercing.ToString()) > 0;
            var tiles = new List<Tile>();
            var next = origin;
            for (var i = 0; i < distance; i++)
            {
                next = next.GetNextTileByDirection(direction);
                if (next == null)
                {
                    break;
                }
                tiles.Add(next);
                if (!piercing && !next.HasFreeSpot)
                {
                    break;
                }
            }
            return tiles;
        }

        /// <summary>
        /// Line and Queen build lines from each neighbour of the origin. Range 1 keeps the
        /// neighbours that pass ShouldTarget, range 0 offers only the origin, and larger ranges use
        /// RangeSelector filtered by CanUseOnTile. The range 0 and range 1 branches call
        /// ShouldTarget directly, so the minion distance and move-path checks in CanUseOnTile don't
        /// run for them.
        /// </summary>
        public List<Tile> AvailableTilesToCast(Tile origin)
        {
            if (TargetingPattern == PatternType.Line || TargetingPattern == PatternType.Queen)
            {
                return origin.AllNeighbours.SelectMany(t => new LineSelector().Select(origin, t as Tile, EffectRange, CastRange, false)).ToList();
            }
            if (CastRange == 1)
            {
                return origin.AllNeighbours.Cast<Tile>().Where(ShouldTarget).ToList();
            }
            if (CastRange == 0)
            {
                return ShouldTarget(origin) ? new List<Tile>{origin} : new List<Tile>();
            }
            return RangeSelector.Select(origin, origin, CastRange, CastRange, ValueOf<bool>(Attr.TargetsSelf.ToString())).Where(t => CanUseOnTile(origin, t)).ToList();
        }

        /// <summary>
        /// Both branches keep only the tiles that pass ShouldApply, which drops tiles the owner
        /// could stand on when TargetsEmptyTile is false, and drops any tile holding an
        /// interactable.
        /// </summary>
        public List<Tile> EffectedTiles(Tile origin, Tile target)
        {
            // Ranges of 0 and 1 use the range selector here; Queen, whose CastRange is 0, keeps its own.
            // The cast selector would select a second square and double some effects.
            if (CastRange <= 1 && TargetingPattern != PatternType.Queen)
            {
                Logger.Log("[Debug] Is Melee Attack!");
                // Melee abilities don't need cast tiles, and can use the range selector instead
                // The second square causes some effects to double up
                return RangeSelector.Select(origin, target, EffectRange, CastRange).Where(ShouldApply).ToList();
            }
            
            return CastSelector.Select(origin, target, EffectRange, CastRange).Where(ShouldApply).ToList();
        }

        /// <summary>
        /// Resolves a cast at tile from the owner's current tile. The affected tiles are computed
        /// before anyone moves. The cooldown, self effects and power cost come before any target is
        /// hit. On each tile, the transform and summons run before its placeables are hit, so a
        /// unit summoned there can be hit too if the ability applies to it.
        /// </summary>
        public void UseOnTile(Tile tile)
        {
            Logger.Log($"[UTE] Using {StaticId} on tile #{tile.Id}.");

            var tiles = EffectedTiles(Owner.Tile, tile);

            var tileIds = tiles.Select(t => t.Id).ToList();
            
            Logger.Log($"[UTE] {tileIds}");

            // Listeners receive the tile list before any effect has been applied.
            Owner.Trigger<Unit.OnUnitUseAbility>(Owner.Id, this, tile.Id, Owner.Tile.Id, tiles);

            // Reset for each use. ApplyDamage fills it, and the reaction step at the end reads it.
            reactUnits = new List<Unit>();

            if (Cooldown > 0)
            {
                CurrentCooldown = Cooldown;
            }

            // Stored for ApplyPush and ApplyPull, which run inside the tile loop below.
            OriginalTile = tile;

            
            ApplyOnSelf();

            List <Placeable> affectedTargets = new List<Placeable>();

            // When RandomTargetsCount is above zero, the tile loop only collects placeables, and
            // the hits land afterwards on a random subset.
            var hitsRandom = ValueOf<int>(Attr.RandomTargetsCount.ToString()) > 0;
            
            if (Owner is Hero h)
            {
                h.AdjustPower(-PowerCost);
            }
            
            Logger.Log($"[UTE] Affected {tiles.Count} tiles");

            if (tiles.Any())
            {
                tiles.ForEach(t =>
                {
                    ApplyOnTile(t);
                    
                    Logger.Log($"[UTE] Applying custom OnUse abilityData on {t.Id}");
                    
                    OnUse(t);

                    // Except against affectedTargets keeps a placeable from being hit twice if it
                    // turns up on a later tile in the list, for example after a push. The same
                    // list is the pool for random targeting.
                    var otherPlaceables = t.Placeables.Except(affectedTargets).ToList();

                    Logger.Log($"[UTE] Found {otherPlaceables.Count} placeables");

                    if (otherPlaceables.Any())
                    {
                        affectedTargets.AddRange(otherPlaceables);

                        if (!hitsRandom)
                        {
                            otherPlaceables.ForEach(ApplyOnPlaceable);
                        }
                    }

                    Logger.Log($"[UTE] Attempting to move on tile {t}. Can place on tile: {t.CanPlace(Owner)}");


                    // The move is tried for each affected tile in turn. When both flags are set,
                    // teleport is used instead of walking.
                    if (t.CanPlace(Owner))
                    {
                        var movesToTarget = ValueOf<bool>(Attr.MovesCaster.ToString());
                        var teleportsToTarget = ValueOf<bool>(Attr.TeleportsCaster.ToString());

                        if (teleportsToTarget)
                        {
                            Owner.TeleportTo(t);
                        }
                        else if(movesToTarget)
                        {
                            Owner.MoveTo(t);
                        }
                    }
                });
                
                

                // Random summoning shuffles the free tiles and spawns at min(RandomTargetsCount,
                // free tiles) of them, so a count of 3 with 2 free tiles spawns 2. When both kinds
                // are set, the unit summon is chosen over the obstacle.
                if (hitsRandom && ValueOf<bool>(Attr.TargetsEmptyTile.ToString()) && (HasAttribute(Attr.SummonedUnit.ToString()) || HasAttribute(Attr.SummonedObstacle.ToString())))
                {
                    var freeTiles = tiles.Where(t => t.HasFreeSpot).ToList();

                    if (freeTiles.Any())
                    {
                        var toSummonAt = freeTiles.Randomize().ToList();

                        var amtSpawn = Math.Min(ValueOf<int>(Attr.RandomTargetsCount.ToString()), freeTiles.Count);

                        for (var i = 0; i < amtSpawn; i++)
                        {
                            if (HasAttribute(Attr.SummonedUnit.ToString()))
                                SummonUnit(toSummonAt[i]);
                            else if (HasAttribute(Attr.SummonedObstacle.ToString()))
                                SummonObstacle(toSummonAt[i]);
                        }
                    }
                }
                else if (hitsRandom)
                {
                    // Random hits pick only units that pass ShouldApply, shuffled and capped at
                    // RandomTargetsCount. Obstacles collected in the loop are not chosen here.
                    var toApplyTo = affectedTargets.OfType<Unit>().Where(ShouldApply).Randomize().ToList();

                    var amt = Math.Min(ValueOf<int>(Attr.RandomTargetsCount.ToString()), toApplyTo.Count);
                    
                    for (int i = 0; i < amt; i++)
                    {
                        ApplyOnPlaceable(toApplyTo[i]);
                    }
                }
            }

            // Only positive charges count down, so -1 never reaches 0. A count of 1 becomes 0, and
            // the ability is then removed from the owner's list after this use.
            var charges = ValueOf<int>(Attr.Charges.ToString());

            if(charges > 0) UpdateValue(Attr.Charges.ToString(), charges - 1);

            if (ValueOf<int>(Attr.Charges.ToString()) == 0)
            {
                Owner.Abilities.Remove(this);
            }

            
            // Uses tagged Reaction or Obstacle don't make units react, so a reaction ability
            // doesn't start another round of reactions. Each damaged unit reacts once, toward the
            // owner.
            if (!CurrentTags.Contains("Reaction") && !CurrentTags.Contains("Obstacle"))
            {
                reactUnits.ForEach(u => { u.React(Owner); });
            }
            Owner.Trigger<Unit.OnAbilityResolve>(this);
        }

        /// <summary>
        /// Percent bonus from the ability and the owner added together. For example, 50 from each
        /// gives a factor of 1 + 100/100, which doubles crit damage or healing.
        /// </summary>
        private int CritDamage => ValueOf<int>(Attr.CritDamage.ToString()) + Owner.ValueOf<int>(Unit.UnitAttr.CritDamage.ToString());

        /// <summary>
        /// Rolls once per call against the ability's and the owner's crit chances added together,
        /// in percent. For example, 25 + 10 succeeds when the roll is below 35. Each success adds
        /// progress to the crit achievement when the owner's player is a Player with an
        /// achievements controller.
        /// </summary>
        private bool HitsCritical()
        {
            var sourceChance = Owner.ValueOf<int>(Unit.UnitAttr.CritChance.ToString());
            var abilityChance = ValueOf<int>(Attr.CritChance.ToString());
            var totalChance = sourceChance + abilityChance;
            var success = RNG.Range(0, 100) < totalChance;
            
            if (success)
            {
                // Increment achievement
                (Owner.Owner.Player as Player)?.OverworldApi?.AchievementsController
                    ?.ProgressAchievement(Achievement.AchievementType.CritsDone, 1);
            }
            
            return success;
        }

        /// <summary>
        /// Applies the ability to one placeable. For units, the owner is notified and
        /// OnUnitAffected is triggered first. Then one or more attacks run, each dealing damage,
        /// granting gold, applying status effects, pushing and pulling, with a check after each
        /// step that the target is still alive. Healing and swapping run once, after all attacks.
        /// </summary>
        private void ApplyOnPlaceable(Placeable p)
        {
            if (!ShouldApply(p))
                return;

            if (!(p is IAttackable a)) return;
            
            Logger.Log($"[UTE] Applying on placeable {p.Id}");

            if (p is Unit unit)
            {
                Owner.OnAbilityApply(this, unit);
                unit.Trigger<Unit.OnUnitAffected>(unit.Id, this, Owner.Tile.Id, unit.Tile.Id);
            }

            var attackMin = ValueOf<int>(Attr.NumberOfAttacksMin.ToString());
            var attackMax = ValueOf<int>(Attr.NumberOfAttacksMax.ToString());

            // The attack count is drawn with +1 on the upper bound and raised to at least 1. So a
            // 2 to 3 setting makes 2 or 3 attacks, and a 0 to 0 setting still makes one.
            var attackCount = RNG.Range(attackMin, attackMax + 1);

            var numberOfAttacks = Math.Max(1, attackCount);

            for (var i = 0; i < numberOfAttacks; i++)
            {
                if (!a.IsAlive)
                {
                    break;
                }

                var pureDamage = ValueOf<bool>(Attr.PureDamage.ToString());

                // False means a dodge or a zero damage roll, and it skips gold, effects, push and
                // pull for this attack only. ApplyDamage returns true for abilities with no damage
                // at all, so effect-only abilities still reach the steps below.
                if (!ApplyDamage(a, pureDamage))
                {
                    continue;
                }

                if (ValueOf<bool>(Attr.GainGold.ToString()))
                {
                    // Each damaging attack awards gold through the owner's EnemyPlayer overworld
                    // API.
                    Owner.EnemyPlayer.OverworldApi.AwardGold(RNG.Range(1, 3), true);
                }

                if (!a.IsAlive)
                {
                    break;
                }

                if (p is Unit target)
                {
                    ApplyEffects(target);
                }

                if (!a.IsAlive)
                {
                    break;
                }

                ApplyPush(p);

                if (!a.IsAlive)
                {
                    break;
                }

                ApplyPull(p);
            }

            if(!a.IsAlive)
                return;

            // Healing runs after all damage, so an ability that does both heals whatever health
            // the target has left.
            ApplyHeal(a);
            
            if (!a.IsAlive)
                return;
            
            ApplySwap(p);

        }

        /// <summary>
        /// Swaps the owner with the placeable only when SwapsPositions is set and Movable is not
        /// false; a null Movable passes this check.
        /// </summary>
        private void ApplySwap(Placeable p)
        {
            //might be bad if it moves obstacles but idrc
            if (!ValueOf<bool>(Attr.SwapsPositions.ToString()) || p.Movable == false) return;
            Logger.Log($"[UTE] Swapping position with placeable {p.Id}");
            Owner.SwapPositions(p);
        }

        /// <summary>
        /// Clears run before new effects are applied, so an ability that both cleanses and inflicts
        /// leaves its own new effects in place. Each listed effect is generated fresh and then
        /// rolled. For example, with InflictChance 70, rolls above 70 are resisted and reported to
        /// both sides. An InflictChance of 0 or less is always applied.
        /// </summary>
        private void ApplyEffects(Unit u)
        {
            Logger.Log($"[UTE] Applying effects on Unit {u.Id}");

            var clearsDebuffs = ValueOf<bool>(Attr.ClearsDebuffs.ToString());

            if (clearsDebuffs)
            {
                Logger.Log($"[UTE] Clearing negative status effects from Unit {u.Id}");
                u.ClearAllDebuffs();
            }

            var clearsBuffs = ValueOf<bool>(Attr.ClearsBuffs.ToString());

            if (clearsBuffs)
            {
                Logger.Log($"[UTE] Clearing positive status effects from Unit {u.Id}");
                u.ClearAllBuffs();
            }
            
            var clearBuff = ValueOf<bool>(Attr.ClearsRandomBuff.ToString());

            if (clearBuff)
            {
                Logger.Log($"[UTE] Clearing random positive effect from Unit {u.Id}");

                var res = u.StatusEffects.Where(s => s.IsBuff).Randomize().FirstOrDefault();

                if (res != null) u.ClearStatusEffect(res);
            }

            var clearDebuff = ValueOf<bool>(Attr.ClearsRandomDebuff.ToString());

            if (clearDebuff)
            {
                Logger.Log($"[UTE] Clearing random negative effect from Unit {u.Id}");

                var res = u.StatusEffects.Where(s => !s.IsBuff).Randomize().FirstOrDefault();

                if (res != null) u.ClearStatusEffect(res);
            }

            var ailments = ValueOf<List<StatusEffectInflict>>(Attr.AppliedStatusEffects.ToString());

            if (ailments != null && ailments.Any())
            {
                Logger.Log($"[UTE] Applying {ailments.Count} status effects on Unit {u.Id}");
                
                ailments.ForEach(b =>
                {
                    var effectToApply = ObjectFactory.GenerateStatusEffect(b.StatusEffect);
                    
                    if (effectToApply == null) return;
                    
                    var chance = RNG.Range(0, 101);
                    
                    if (b.InflictChance > 0 && chance > b.InflictChance)
                    {
                        u.Trigger<Unit.OnUnitResisted>(u.Id, effectToApply.Name);
                        u.OnResist(this, Owner, effectToApply);
                        Owner.OnTargetResist(this, u, effectToApply);
                        return;
                    }

                    u.ApplyStatusEffect(effectToApply, Owner, this);
                });
            }
            else
            {
                Logger.Log($"[UTE] No new status effects applied.");
            }
        }
        
        // Checks for basic targeting matches
        private bool ShouldTarget(Tile t)
        {
            // A free tile needs TargetsEmptyTile, and an occupied tile needs at least one
            // placeable that passes ShouldTarget. Any interactable rules the tile out, and minions
            // also refuse tiles with obstacles.
            var isUnoccupied = t.HasFreeSpot;
            var emptyOk = ValueOf<bool>(Attr.TargetsEmptyTile.ToString());
                    
            if(isUnoccupied && emptyOk == false) return false;
            
            var anyMatchingTargets = t.Placeables.Any(ShouldTarget);

            if(!isUnoccupied && !anyMatchingTargets) return false;
            
            if (Owner is Minion)
            {
                // minions dont attack crates or doors
                if(t.Placeables.OfType<Interactable>().Any() || t.Placeables.OfType<Obstacle>().Any()) return false;

            }
            
            if(t.Placeables.OfType<Interactable>().Any()) return false;
            
            return true; 
        }
        
        // Checks for basic targeting matches
        private bool ShouldTarget(Placeable p)
        {
            // A placeable with no owner counts as an enemy here, so unowned obstacles need
            // TargetsEnemies. The caster is checked only against TargetsSelf, and allies against
            // TargetsAllies. A push or pull ability whose tags are all on the movement-only list
            // can't pick an immovable placeable.
            var isFriendly = p.Owner != null && p.Owner.Id == Owner.Owner.Id;
            var isEnemy = !isFriendly;
            var isSelf = p.Id == Owner.Id;
                    
            if(isSelf && !ValueOf<bool>(Attr.TargetsSelf.ToString())) return false;
            
            if(isFriendly && !isSelf && !ValueOf<bool>(Attr.TargetsAllies.ToString())) return false;
            
            if(isEnemy && !ValueOf<bool>(Attr.TargetsEnemies.ToString())) return false;
            
            // minions don't target obstacles
            if(Owner is Minion && p is Obstacle) return false;

            if(p is Interactable) return false;
            
            if ((ValueOf<int>(Attr.PushAmount.ToString()) > 0 || ValueOf<int>(Attr.PullAmount.ToString()) > 0) && !p.Movable.Value)
                if (AbilityOnlyPushesOrPulls())
                    return false;
            
            return true;
        }
        
        /// <summary>
        /// True when every stored tag is on the list, so a push ability also tagged Damage may
        /// still pick immovable targets. With no tags at all, it returns true.
        /// </summary>
        private bool AbilityOnlyPushesOrPulls()
        {
            var allowedTags = new List<string> { "Line", "Range", "Melee", "Charges", "Push", "Pull", "Self", "Piercing", "AoE", "Reaction"};

            foreach (var tag in CurrentTags)
            {
                if (!allowedTags.Contains(tag))
                    return false;
            }

            return true;
        }
        
        /// <summary>
        /// Mirrors ShouldTarget for the effect area, but counts a tile as empty when the owner
        /// could be placed there rather than by free spots, and has no rule for minions.
        /// </summary>
        private bool ShouldApply(Tile t)
        {
            var isUnoccupied = t.CanPlace(Owner);
            var emptyOk = ValueOf<bool>(Attr.TargetsEmptyTile.ToString());
                    
            if(isUnoccupied && emptyOk == false) return false;
            
            var anyMatchingTargets = t.Placeables.Any(ShouldApply);

            if(!isUnoccupied && !anyMatchingTargets) return false;
            
            if(t.Placeables.OfType<Interactable>().Any()) return false;
            
            
            return true; 
        }
        
        // Checks for basic targeting matches
        private bool ShouldApply(Placeable p)
        {
            // Same rules as ShouldTarget, but using the Effects flags instead of the Targets
            // flags, plus EffectsObstacles. It decides both AI scoring and actual hits.
            var isFriendly = p.Owner != null && p.Owner.Id == Owner.Owner.Id;
            var isEnemy = !isFriendly;
            var isSelf = p.Id == Owner.Id;
                    
            if(isSelf && !ValueOf<bool>(Attr.EffectsSelf.ToString())) return false;
            
            if(isFriendly && !isSelf && !ValueOf<bool>(Attr.EffectsAllies.ToString())) return false;
            
            if(isEnemy && !ValueOf<bool>(Attr.EffectsEnemies.ToString())) return false;
            
            if(p is Obstacle && !ValueOf<bool>(Attr.EffectsObstacles.ToString())) return false;
            
            if(p is Interactable) return false;
            
            if ((ValueOf<int>(Attr.PushAmount.ToString()) > 0 || ValueOf<int>(Attr.PullAmount.ToString()) > 0) && !p.Movable.Value)
                if (AbilityOnlyPushesOrPulls())
                    return false;
            
            return true;
        }

        /// <summary>
        /// Returns true without rolling when every damage maximum is zero or less. Otherwise, a
        /// unit's dodge counts only if the caster's player has not had a miss since its last landed
        /// attack, so that player can't miss twice in a row; every non-dodge clears the flag. Each
        /// damage type is then rolled from its min to its max, scaled on a crit when positive, and
        /// dealt as a separate hit.
        /// </summary>
        private bool ApplyDamage(IAttackable p, bool pure = false)
        {
            var physicalMax = ValueOf<int>(Attr.DamageMaxPhysical.ToString());
            var elementalMax = ValueOf<int>(Attr.DamageMaxElemental.ToString());
            var mentalMax = ValueOf<int>(Attr.DamageMaxMental.ToString());

            if (physicalMax <= 0 && elementalMax <= 0 && mentalMax <= 0) return true;

            // Check for a dodge first
            if(p is Unit u && u.DodgeRoll && !(Owner.Owner.Player as Player).HasMissedRecently)
            {
                u.Trigger<Unit.OnUnitDodged>(u.Id);
                u.OnDodge(this, Owner);
                Owner.OnTargetDodge(this, u);
                (Owner.Owner.Player as Player).HasMissedRecently = true;
                // By returning false, the caller will skip any other pre-damage logic, but continue trying
                // to damage this enemy. But continue will skip the post-damage logic for this attack.
                return false;
            }

            (Owner.Owner.Player as Player).HasMissedRecently = false;
            
            var physicalMin = ValueOf<int>(Attr.DamageMinPhysical.ToString());
            var elementalMin = ValueOf<int>(Attr.DamageMinElemental.ToString());
            var mentalMin = ValueOf<int>(Attr.DamageMinMental.ToString());

            var damagePhysical = RNG.Range(physicalMin, physicalMax + 1);
            var damageElemental = RNG.Range(elementalMin, elementalMax + 1);
            var damageMental = RNG.Range(mentalMin, mentalMax + 1);


            var hit = HitsCritical();

            // Crit scaling truncates to an int. For example, 7 damage with 50 CritDamage becomes
            // (int)(7 * 1.5) = 10.
            if (hit)
            {
                if(damagePhysical > 0)
                    damagePhysical = (int)(damagePhysical * (1 + CritDamage / 100.0f));
                if(damageElemental > 0)
                    damageElemental = (int)(damageElemental * (1 + CritDamage / 100.0f));
                if(damageMental > 0)
                    damageMental = (int)(damageMental * (1 + CritDamage / 100.0f));
            }


            Logger.Log($"[UTE] Applying {damagePhysical} physical, {damageElemental} Elemental and {damageMental} Mental damage on {p.SourceComponent.Id}");

            //SKIP
            if (damagePhysical <= 0 && damageElemental <= 0 && damageMental <= 0)
            {
                // This is reached when every roll is zero or less, for example a min of 0 that
                // rolled 0. The target receives a no-damage event, and the attack counts as not
                // landed.
                if (p is Unit undamagedUnit)
                {
                    undamagedUnit.Trigger<Unit.OnUnitNoDamage>(undamagedUnit.Id);
                }
                else if (p is Obstacle undamagedObstacle)
                {
                    undamagedObstacle.Trigger<Unit.OnUnitNoDamage>(undamagedObstacle.Id);
                }
                return false;
            }

            if (damagePhysical > 0) p.ReceiveDamage(damagePhysical, Owner, hit, DamageType.Physical, DamageSourceType.Ability, this, pure);
            if (damageElemental > 0) p.ReceiveDamage(damageElemental, Owner, hit, DamageType.Elemental, DamageSourceType.Ability, this, pure);
            if (damageMental > 0) p.ReceiveDamage(damageMental, Owner, hit, DamageType.Mental, DamageSourceType.Ability, this, pure);
            
            // Each damaged unit is queued for a reaction once, unless the owner is itself
            // reacting.
            if (p is Unit targetUnit && (damageElemental > 0 || damagePhysical > 0 || damageMental > 0))
            {
                if (!Owner.IsReacting)
                {
                    if (!reactUnits.Contains(targetUnit))
                    {
                        reactUnits.Add(targetUnit);
                    }
                }
            }
            
            return true;
        }

        /// <summary>
        /// Heals once per ApplyOnPlaceable call, not once per attack, with its own crit roll
        /// separate from the damage crits.
        /// </summary>
        private void ApplyHeal(IAttackable p)
        {
            var healMax = ValueOf<int>(Attr.HealMax.ToString());
            
            if (healMax <= 0) return;

            var healMin = ValueOf<int>(Attr.HealMin.ToString());
            var healAmount = RNG.Range(healMin, healMax + 1);
            var hit = HitsCritical();
            
            if (hit)
            {
                healAmount = (int)(healAmount * (1 + CritDamage / 100.0f));
            }

            if (healAmount > 0)
            {
                Logger.Log($"[UTE] Applying {healAmount} heal on {p.SourceComponent.Id}");
                p.RestoreHealth(healAmount, Owner, hit, this);
            }
        }

        /// <summary>
        /// Pulls toward the chosen tile, or toward the owner when the target stands on that tile.
        /// Line abilities always use the owner as the anchor. A null Movable passes the early
        /// check.
        /// </summary>
        private void ApplyPull(Placeable p)
        {
            var pull = ValueOf<int>(Attr.PullAmount.ToString());

            if (pull <= 0 || p.Movable == false) return;
            
            Logger.Log($"[UTE] Applying {pull} pull on {p}");

            var origin = OriginalTile;
                
            if (origin.Id == p.Tile.Id || TargetingPattern == PatternType.Line)
            {
                origin = Owner.Tile;
            }

            p.PullTowards(origin, pull, Owner);
        }

        /// <summary>
        /// Pushes away from the chosen tile, or away from the owner when the target stands on it,
        /// so a unit hit on the aimed tile is pushed away from the caster. Each push adds
        /// achievement progress, whether or not the unit moves.
        /// </summary>
        private void ApplyPush(Placeable p)
        {
            var push = ValueOf<int>(Attr.PushAmount.ToString());

            if (push <= 0 || p.Movable == false) return;
            
            Logger.Log($"[UTE] Applying {push} push on {p}");

            var origin = OriginalTile;
                
            if (origin.Id == p.Tile.Id)
            {
                origin = Owner.Tile;
            }

            p.PushAway(origin, push, Owner);
            
            var achieveCtrl = (Owner.Owner.Player as Player)?.OverworldApi?.AchievementsController;
            achieveCtrl?.ProgressAchievement(Achievement.AchievementType.PushMe, 1);
        }

        /// <summary>
        /// Summons only on a tile with a free spot. The obstacle is scaled by the active session's
        /// level scale and difficulty, or by 1 and 0 when there is no session.
        /// </summary>
        private void SummonObstacle(Tile t)
        {
            if (!HasAttribute(Attr.SummonedObstacle.ToString())) return;

            if (!t.HasFreeSpot) return;

            UntamedTactics.Overworld.Domain.GameDesign.Battle.Obstacle obs = ValueOf<UntamedTactics.Overworld.Domain.GameDesign.Battle.Obstacle>(Attr.SummonedObstacle.ToString());
            
            if (obs != null)
            {
                Logger.Log($"[UTE] Summoning obstacle on tile");
                
                var session = (Owner.Owner.Player as Player)?.OverworldApi?.ActiveSession;
                var levelScale = session?.LevelScaleFactor ?? 1;
                var difficultyFactor = session?.CurrentDifficultyFactor ?? 0;
                
                var wall = ObjectFactory.GenerateObstacle(obs, t, levelScale, difficultyFactor);
                wall.Trigger<Unit.OnUnitSummoned>(wall.Id);
            }
        }
        
        /// <summary>
        /// Creates the unit on the owner's side and adds it to the turn order through MainGameFlow,
        /// so it takes part in this battle. Session scaling works as in SummonObstacle.
        /// </summary>
        private void SummonUnit(Tile t)
        {
            if (!HasAttribute(Attr.SummonedUnit.ToString())) return;

            if (!t.HasFreeSpot) return;

            UntamedTactics.Overworld.Domain.GameDesign.Unit unit = ValueOf<UntamedTactics.Overworld.Domain.GameDesign.Unit>(Attr.SummonedUnit.ToString());
            
            if (unit != null)
            {
                Logger.Log($"[UTE] Summoning unit on tile");
                
                var session = (Owner.Owner.Player as Player)?.OverworldApi?.ActiveSession;
                var levelScale = session?.LevelScaleFactor ?? 1;
                var difficultyFactor = session?.CurrentDifficultyFactor ?? 0;
                
                var summoned = ObjectFactory.GenerateUnit(unit, t, Owner.Context, Owner.Owner, levelScale, false, difficultyFactor);
                MainGameFlow.s_instance.AddNewUnitToOrder(summoned);
                summoned.Trigger<Unit.OnUnitSummoned>(summoned.Id);
            }
        }

        /// <summary>
        /// Heals the owner with its own crit roll, then applies the self status effects with the
        /// same InflictChance roll as ApplyEffects, but without resist events. It runs before any
        /// target is hit, so a self buff is already in place during the attacks.
        /// </summary>
        private void ApplyOnSelf()
        {
            var healMin = ValueOf<int>(Attr.HealSelfMin.ToString());
            
            var healMax = ValueOf<int>(Attr.HealSelfMax.ToString());

            // Self-heal triggers when HealSelfMax is above zero, so a range of 0 to N heals too.
            if (healMax > 0)
            {
                var healAmount = RNG.Range(healMin, healMax + 1);
                var hit = HitsCritical();
            
                if (hit)
                {
                    healAmount = (int)(healAmount * (1 + CritDamage / 100.0f));
                }
                Logger.Log($"[UTE] Applying {healAmount} heal on self.");
                Owner.RestoreHealth(healAmount, Owner, hit, this);
                
            }

            if (!HasAttribute(Attr.StatusEffectsSelf.ToString())) return;

            var ailments = ValueOf<List<StatusEffectInflict>>(Attr.StatusEffectsSelf.ToString());
            
            ailments.ForEach(f =>
            {
                var chance = RNG.Range(0, 101);
                    
                if (f.InflictChance > 0 && chance > f.InflictChance)
                {
                    return;
                }

                Owner.ApplyStatusEffect(ObjectFactory.GenerateStatusEffect(f.StatusEffect), Owner, this);

            });
        }

        /// <summary>
        /// The tile is transformed before the summons, so a new unit or obstacle lands on the
        /// changed tile and its newly generated effect.
        /// </summary>
        private void ApplyOnTile(Tile t)
        {
            TransformTile(t);
            SummonUnit(t);
            SummonObstacle(t);
        }

        /// <summary>
        /// Does nothing when the target type is None or Hidden, or is already the tile's type.
        /// Otherwise it sets the new type name and replaces the tile effect with one generated for
        /// that type.
        /// </summary>
        private void TransformTile(Tile t)
        {
            var tileToChange = ValueOf<Tile.TileType>(Attr.TransformsTile.ToString());
            Logger.Log($"[Ability] Transforming tile of type {t.Type} into: {tileToChange.ToString()}.");

            if (t.Type == tileToChange.ToString() || tileToChange.ToString() == "None" || tileToChange.ToString() == "Hidden") return;
            
            t.Type = tileToChange.ToString();
            t.TileEffect = (Owner.Owner.Player as Player).ObjectFactory.GenerateTileEffectForTile(t);
        }

        /// <summary>
        /// Hook called once for each affected tile, after the transform and summons and before the
        /// placeables there are hit. It is empty in this class.
        /// </summary>
        protected virtual void OnUse(Tile tile)
        {
            
        }

        /// <summary>
        /// Copies Id, StaticId, the Description entry and every attribute value. CurrentCooldown,
        /// Owner and the current gem object are not carried over.
        /// </summary>
        public static implicit operator AbilityData(Ability ability)
        {
            var abData = new AbilityData
            {
                Id = ability.Id,
                AbilityId = ability.StaticId,
                Description = ability.ValueOf<string>("Description"),
                Attributes = ability.Attributes.Values.ToList(),
            };

            return abData;
        }

        public MessageData MessageData => this;

        /// <summary>
        /// Clamped at zero, so calling it on an ability that is ready leaves the value at 0.
        /// </summary>
        public void ReduceCooldown()
        {
            CurrentCooldown = Math.Max(0, CurrentCooldown - 1);
        }
    }
}
