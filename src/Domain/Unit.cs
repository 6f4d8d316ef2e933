/*
 * Runs a battle unit's share of combat: its stats sit in an inherited attribute store keyed by
 * enum member names and are read through typed properties. A turn flows through Upkeep at the
 * start, then Act, which picks a sleep, stun or subclass handler, then OnEndOfTurn. Status effects
 * are added, merged, ticked and expired here, and every listener is told through Trigger events.
 * Combat events such as damage, healing, crits, dodges and status effects call the On hook
 * methods. Each hook fires only the ActiveCompositeEffects whose TriggerType matches that event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using Nest.Core.Logging;
using Nest.Core.Util;
using UntamedTactics.Generation;
using UntamedTactics.Overworld.Domain;
using UntamedTactics.Overworld.Domain.GameDesign.Battle;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;

namespace UntamedTactics.Domain
{
    /// <summary>
    /// Base for battle pieces; subclasses supply only ActHandler, while turn flow, effects, damage
    /// and healing are shared here.
    /// </summary>
    public abstract class Unit : Placeable, IAttackable, IGameActor
    {
        /// <summary>
        /// ApplyStatusEffect merges a new effect into an entry with the same Name or the same
        /// non-empty CombineGroup, so that path never adds a second matching entry.
        /// </summary>
        public List<StatusEffect> StatusEffects;
        /// <summary>
        /// SetAbilities clears and refills this list in place, so the list instance itself is kept.
        /// </summary>
        public List<Ability> Abilities;
        /// <summary>
        /// Mirrors the reaction's StaticId under the ReactionAbility name, or an empty string when
        /// there is no reaction.
        /// </summary>
        public ModVar<string> ReactionId;
        /// <summary>
        /// Ability used by React; it is set once in the constructor, which also makes this unit its
        /// owner.
        /// </summary>
        public readonly Ability Reaction;
        /// <summary>
        /// Each On hook below filters this list down to the effects whose TriggerType matches its
        /// own event.
        /// </summary>
        public List<CompositeEffect> ActiveCompositeEffects;
        /// <summary>
        /// Death and Escape clear this flag, so IsAlive turns false even while Health is still
        /// positive.
        /// </summary>
        private bool isActive;
        /// <summary>
        /// Only the member names are used here, through ToString, as keys into the attribute store;
        /// the explicit numbers are never read in this class.
        /// </summary>
        public enum UnitAttr
        {
            Health = 0, MaxHealth = 1, Initiative = 2, CritChance = 3, CritDamage = 4, Speed = 5, Attack = 6, MovementPath = 7, Defense = 9, Dodge = 12,
            Weakness = 13, Reactions = 14, ReactionAbility = 15, MaxReactions = 16, Level = 17, BaseLevel = 18, Resistance = 19, Runes = 20, Move = 21, Played = 23, 
            MovedPoints = 24, DestroyAbility = 25, Elite = 26, SleepRange = 27, Boss = 28, ResistPhysical = 29, ResistElemental = 30, ResistMental = 31, IsMoveable = 32
        }

        /// <summary>
        /// Stun and Sleeping are stored as ints in the same store as UnitAttr, so a status name
        /// shares key space with the attribute names.
        /// </summary>
        public enum UnitStatus
        {
            Stun = 0, Sleeping = 1
        }
        /// <summary>
        /// Raw stored value; the setter clamps to neither zero nor MaxHealth, so callers such as
        /// RestoreHealth do their own clamping.
        /// </summary>
        public int Health
        {
            get => ValueOf<int>(UnitAttr.Health.ToString());
            set => UpdateValue(UnitAttr.Health.ToString(), value);
        }

        /// <summary>
        /// Rolls anew on every read, so an attack should read it only once. A Dodge of 0 can never
        /// beat a roll that starts at 0, and a higher Dodge widens the range of passing rolls.
        /// </summary>
        public bool DodgeRoll
        {
            get
            {
                int unitDodge = ValueOf<int>(UnitAttr.Dodge.ToString());
                bool dodged = RNG.Range(0, 100) < unitDodge;
                return dodged;
            }
        }
        
        /// <summary>
        /// True only while React is casting this unit's reaction; React on another unit checks it
        /// to refuse answering a reaction with a reaction.
        /// </summary>
        public bool IsReacting { get; private set; }

        /// <summary>
        /// Units on neighbouring tiles whose owner Id differs from this unit's; a tile holding
        /// several such units contributes each of them.
        /// </summary>
        public List<Unit> SurroundingEnemies
        {
            get => Tile.AllNeighbours.Where(t => ((Tile) t).Placeables.Any(p => p is Unit u && u.Owner.Id != Owner.Id))
                .SelectMany(t => ((Tile) t).Placeables.Where(p => p is Unit u && u.Owner.Id != Owner.Id)).Cast<Unit>()
                .ToList();
        }
        /// <summary>
        /// Same neighbour walk as SurroundingEnemies, but it keeps units whose owner Id matches
        /// this unit's.
        /// </summary>
        public List<Unit> SurroundingAllies
        {
            get => Tile.AllNeighbours.Where(t => ((Tile) t).Placeables.Any(p => p is Unit u && u.Owner.Id == Owner.Id))
                .SelectMany(t => ((Tile) t).Placeables.Where(p => p is Unit u && u.Owner.Id == Owner.Id)).Cast<Unit>()
                .ToList();
        }

        /// <summary>
        /// Lowering this pulls Health down through the handler added in the constructor; raising it
        /// leaves Health as it is.
        /// </summary>
        public int MaxHealth
        {
            get => ValueOf<int>(UnitAttr.MaxHealth.ToString());
            set => UpdateValue(UnitAttr.MaxHealth.ToString(), value);
        }

        /// <summary>
        /// Abilities with CurrentCooldown 0; when every ability is cooling down it falls back to
        /// the full list, so the result is empty only when Abilities is. Example: cooldowns 0 and 2
        /// give only the first ability; cooldowns 1 and 2 give both.
        /// </summary>
        public List<Ability> AvailableAbilities
        {
            get
            {
                List<Ability> abilitiesOffCooldown = Abilities.Where(a => a.CurrentCooldown == 0).ToList();
                return !abilitiesOffCooldown.Any() ? Abilities.ToList() : abilitiesOffCooldown;
            }
        }

        /// <summary>
        /// Finds the first player in Context whose Id differs from the owner's. It returns null
        /// when there is no context or owner, and null with a warning when no other player exists.
        /// </summary>
        internal Player EnemyPlayer
        {
            get
            {
                if (Context == null)
                {
                    return null;
                }

                if (Owner == null)
                {
                    return null;
                }

                PlayerActor enemy = Context.Players.FirstOrDefault(p => p.Player.Id != Owner.Id);
                if (enemy == null)
                {
                    Logger.LogWarning($"[Unit] Enemy actor should never be null. Owner is {Owner.Id}. Context has a total of {Context.Players.Count} players.");
                    return null;
                }

                return (Player) enemy.Player;
            }
        }

        /// <summary>
        /// The unit acts as its own source object.
        /// </summary>
        public NestObject SourceComponent => this;
        /// <summary>
        /// Defaults to Name, so units sharing a Name share this value unless a subclass overrides
        /// it.
        /// </summary>
        public virtual string UniqueId => Name;
        
        public int Initiative
        {
            get => ValueOf<int>(UnitAttr.Initiative.ToString());
            set => UpdateValue(UnitAttr.Initiative.ToString(), value);
        }

        public int Speed
        {
            get => ValueOf<int>(UnitAttr.Speed.ToString());
            set => UpdateValue(UnitAttr.Speed.ToString(), value);
        }

        public bool Played
        {
            get => ValueOf<bool>(UnitAttr.Played.ToString());
            set => UpdateValue(UnitAttr.Played.ToString(), value);
        }

        public bool Elite
        {
            get => ValueOf<bool>(UnitAttr.Elite.ToString());
            set => UpdateValue(UnitAttr.Elite.ToString(), value);
        }
        public bool Boss
        {
            get => ValueOf<bool>(UnitAttr.Boss.ToString());
            set => UpdateValue(UnitAttr.Boss.ToString(), value);
        }

        /// <summary>
        /// Needs both positive Health and the isActive flag, so a unit at 0 Health is already not
        /// alive before Death runs.
        /// </summary>
        public bool IsAlive => ValueOf<int>(UnitAttr.Health.ToString()) > 0 && isActive;
        
        /// <summary>
        /// Reactions left this round: React spends one, Upkeep refills to MaxReactions and
        /// StunHandler sets it to 0.
        /// </summary>
        public int Reactions
        {
            get => ValueOf<int>(UnitAttr.Reactions.ToString());
            set => UpdateValue(UnitAttr.Reactions.ToString(), value);
        }

        public int MaxReactions
        {
            get => ValueOf<int>(UnitAttr.MaxReactions.ToString());
            set => UpdateValue(UnitAttr.MaxReactions.ToString(), value);
        }

        /// <summary>
        /// Only a Minion counts as stunned; for any other subclass a positive Stun value is
        /// ignored, so every IsStunned guard below passes for them.
        /// </summary>
        public bool IsStunned => ValueOf<int>(UnitStatus.Stun.ToString()) > 0 && this is Minion;

        /// <summary>
        /// Stored as 0 or 1 under the Sleeping key, and any positive value reads as asleep.
        /// </summary>
        public bool IsSleeping
        {
            get => ValueOf<int>(UnitStatus.Sleeping.ToString()) > 0;
            set => UpdateValue(UnitStatus.Sleeping.ToString(), value ? 1 : 0);
        }

        /// <summary>
        /// Event signatures raised through Trigger; many carry only the unit Id, so listeners look
        /// the unit up themselves.
        /// </summary>
        public delegate void OnAbilityResolve(Ability ability);
        public delegate void OnSpawn(Unit unit);
        public delegate void OnUnitAffected(int unitId, Ability ability, int ownerTileId, int targetTileId);
        public delegate void OnUnitApplyStatusEffect(int unitId, StatusEffect statusEffect);
        public delegate void OnUnitClearStatusEffect(Unit unit, StatusEffect statusEffect);
        public delegate void OnUnitDeath(int unit);
        public delegate void OnUnitDodged(int unit);
        public delegate void OnUnitEscape(int unit);
        public delegate void OnUnitImmune(int unit);
        public delegate void OnUnitNoDamage(int unit);
        public delegate void OnUnitOpportunityAttack(int attackerId, int defenderId);
        public delegate void OnUnitReact(int unitId);
        public delegate void OnUnitResisted(int unit, string statusEffectId);
        public delegate void OnUnitSleeping(int unit);
        public delegate void OnUnitStatusEffectsUpdate(int unitId, List<StatusEffect> statusEffects);
        public delegate void OnUnitStunned(int unit);
        public delegate void OnUnitSummoned(int unitId);
        public delegate void OnUnitTakeZeroDamage(int unit);
        public delegate void OnUnitTriggerEffect(int unit, string effect);
        public delegate void OnUnitTurn(int unitId);
        public delegate void OnUnitTurnEnd(int unit);
        public delegate void OnUnitUseAbility(Unit unit, Ability ability, int targetTile, int sourceTileId,
            List<int> effectedTiles);
        
        /// <summary>
        /// Subclass turn logic; Act runs it only when the unit is neither asleep nor stunned.
        /// </summary>
        protected abstract Coroutine ActHandler();
        
        /// <summary>
        /// Modifiers queued for the next GetModifiedAbility call, which applies them once and then
        /// empties the queue.
        /// </summary>
        private readonly List<ValueModifier> nextAbilityModifiers = new List<ValueModifier>();
        /// <summary>
        /// Holds the one Disadvantage effect from ApplySurrounded, so it is never stacked and can
        /// be cleared by reference.
        /// </summary>
        private StatusEffect surroundedStatusEffect;

        /// <summary>
        /// The constructor also copies this into the attribute store under "OverworldId", and
        /// ToString shows it.
        /// </summary>
        public readonly int OverworldId;
        
        /// <summary>
        /// Announces the spawn only after base creation has finished.
        /// </summary>
        protected override void OnCreate()
        {
            base.OnCreate();

            Trigger<OnSpawn>(Id);
        }
        
        /// <summary>
        /// Start-of-turn pass. Composite start-of-turn effects run first; if the unit survives,
        /// cooldowns above 0 drop and reactions refill. Every status effect then ticks, and expired
        /// ones are removed.
        /// </summary>
        public void Upkeep()
        {
            if (!IsAlive) return;
            Logger.Log($"[Unit] {this} Upkeep");

            OnStartOfTurn(); // for abilities
            // An effect fired just above can kill the unit, so stop before touching cooldowns or
            // status effects.
            if (!IsAlive) return;
            
            Abilities.ForEach(a =>
            {
                if (a.CurrentCooldown > 0)
                {
                    a.ReduceCooldown();
                }
            });
            Reactions = MaxReactions;

            Logger.Log($"[Unit] Status effect upkeep");
            // Loop over a copy so that any change to StatusEffects during the ticks cannot break
            // the iteration.
            StatusEffects.ToList().ForEach(s =>
            {
                s.OnStartOfTurn();
            });
            // Expiry is checked once, after all ticks, rather than inside the loop.
            RemoveExpiredEffects();
        }

        /// <summary>
        /// Skipped entirely while asleep or stunned: no effects tick and OnUnitTurnEnd is not
        /// raised here, because StunHandler and SleepHandler raise it instead.
        /// </summary>
        public void OnEndOfTurn()
        {
            if (IsSleeping || IsStunned) return;
            if (ActiveCompositeEffects != null && ActiveCompositeEffects.Any())
            {
                // IsAlive is checked per effect because an earlier end-of-turn effect in the same
                // pass may kill the unit.
                ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnEndOfTurn).ToList().ForEach(p =>
                {
                    if(IsAlive) p.Trigger(null, null, -1, null, Tile);
                });
            }
            
            StatusEffects.ToList().ForEach(s =>
            {
                if (IsAlive)s.OnEndOfTurn();
            });
            
            RemoveExpiredEffects();

            Trigger<OnUnitTurnEnd>(Id);
        }

        /// <summary>
        /// Wakes the unit only once GameAPI reports a hero within sleep range; otherwise the sleep
        /// value stays.
        /// </summary>
        public void CheckForEndSleep()
        {
            if (IsSleeping && GameAPI.IsHeroWithinSleepRange(this))
            {
                UpdateValue(UnitStatus.Sleeping.ToString(), 0);
                IsSleeping = false;
            }
        }

        /// <summary>
        /// Picks the coroutine for the turn. A sleeping unit first gets a wake check, and
        /// OnUnitTurn fires in every case. A unit still asleep then gets SleepHandler, a stunned
        /// one StunHandler, and only otherwise ActHandler; sleep wins when both hold.
        /// </summary>
        public Coroutine Act()
        {
            if(IsSleeping) CheckForEndSleep();
            
            Trigger<OnUnitTurn>(Id);
            
            if (IsSleeping)
            {
                return new Coroutine(SleepHandler());
            }
            if (IsStunned)
            {
                return new Coroutine(StunHandler());
            }
            return ActHandler();
        }

        /// <summary>
        /// A stunned turn: no reactions until the next Upkeep, and each status effect gets its
        /// start and end tick together so durations still count down. The stun and turn-end events
        /// then fire, and it finishes on its first step without yielding anything.
        /// </summary>
        private IEnumerator<IFlowResponse> StunHandler()
        {
            Reactions = 0;
            
            StatusEffects.ToList().ForEach(s =>
            {
                s.OnStartOfTurn();
                s.OnEndOfTurn();
            });
            RemoveExpiredEffects();
            
            Trigger<OnUnitStunned>(Id);
            Trigger<OnUnitTurnEnd>(Id);

            yield break;
        }

        /// <summary>
        /// A sleeping turn only announces itself and ends; status effects do not tick on it.
        /// </summary>
        private IEnumerator<IFlowResponse> SleepHandler()
        {
            Trigger<OnUnitSleeping>(Id);
            Trigger<OnUnitTurnEnd>(Id);

            yield break;
        }
        
        /// <summary>
        /// Hands the unit to the other player's actor, so every ally or enemy check by owner Id
        /// flips for it.
        /// </summary>
        public void SwitchTeams()
        {
            Owner = EnemyPlayer.Actor;
        }

        /// <summary>
        /// Seeds default attributes before anything reads them: Health, MaxHealth and IsMoveable
        /// start at 1 and the other seeded values at 0.
        /// </summary>
        protected Unit(string staticId, List<Ability> abilities = null, Ability reaction = null, int overworldId = 0,
            Context context = null, PlayerActor owner = null)
            : base(staticId, context, owner)
        {
            StatusEffects = new List<StatusEffect>();
            Abilities = new List<Ability>();
            ReactionId = new ModVar<string>("", UnitAttr.ReactionAbility.ToString());
            ActiveCompositeEffects = new List<CompositeEffect>();
            isActive = true;

            OverworldId = overworldId;

            UpdateValue(UnitAttr.CritChance.ToString(), 0);
            UpdateValue(UnitAttr.Health.ToString(), 1);
            UpdateValue(UnitAttr.MaxHealth.ToString(), 1);
            UpdateValue(UnitAttr.Defense.ToString(), 0);
            UpdateValue(UnitAttr.Dodge.ToString(), 0);
            UpdateValue(UnitAttr.Attack.ToString(), 0);
            UpdateValue(UnitAttr.Move.ToString(), 0);
            UpdateValue(UnitAttr.CritDamage.ToString(), 0);
            UpdateValue(UnitAttr.Speed.ToString(), 0);
            UpdateValue(UnitAttr.Boss.ToString(), 0);
            UpdateValue(UnitStatus.Stun.ToString(), 0);
            UpdateValue(UnitStatus.Sleeping.ToString(), 0);
            UpdateValue(UnitAttr.IsMoveable.ToString(), 1);
            // Movable is copied once here from the IsMoveable value just written.
            Movable.Value = ValueOf<int>(UnitAttr.IsMoveable.ToString()) > 0;
            // Keeps Health within MaxHealth. Example: Health 30 with MaxHealth changed from 40 to
            // 25 gives Health 25, while a change to 50 leaves 30. Units that are not alive are
            // left untouched.
            AttributeOf(UnitAttr.MaxHealth.ToString()).Value.OnValueChange += newMaxHealth =>
            {
                if (!IsAlive) return;
                if ((int)newMaxHealth < Health)
                {
                    Health = (int)newMaxHealth;
                }
            };
            
            UpdateValue("OverworldId", overworldId);
            // SetAbilities sets owners and starting cooldowns; with no list given, Abilities stays
            // empty.
            if (abilities != null) SetAbilities(abilities);

            Reaction = reaction;
            // Starts the unit with a full set of reactions.
            Reactions = MaxReactions;
            ReactionId.Value = Reaction?.StaticId ?? "";
            
            if (Reaction != null) Reaction.Owner = this;
        }

        public override string ToString()
        {
            return $"Unit #{Id} OW#{OverworldId} ({Name})";
        }

        /// <summary>
        /// Marks the unit elite and multiplies MaxHealth by GlobalSettings.EliteHealthBonus, with
        /// the int cast truncating; Health is not raised along with it. Example: MaxHealth 40 with
        /// a bonus of 1.5 becomes 60. It then adds runeAmount runes from the owner's elite rune
        /// pool and applies each rune's effects.
        /// </summary>
        public void Elitify(int runeAmount)
        {
            Elite = true;
            UpdateValue(UnitAttr.MaxHealth.ToString(), (int) (ValueOf<int>(UnitAttr.MaxHealth.ToString()) * GlobalSettings.EliteHealthBonus));

            List<Rune> runePool = ((Player) Owner.Player).ObjectFactory.lootController.contentController.EliteRunePool;
            // Creates the Runes list on first use so the lookup below always gets a list.
            if (!HasAttribute(UnitAttr.Runes.ToString())) UpdateValue(UnitAttr.Runes.ToString(), new List<string>());
            List<string> unitRunes = ValueOf<List<string>>(UnitAttr.Runes.ToString());
            for (int i = 0; i < runeAmount; i++)
            {
                // Picks a random rune whose name the unit does not already carry, so rune names
                // stay distinct across calls.
                Rune rune = runePool.Where(r => !unitRunes.Contains(r.Name)).Randomize().FirstOrDefault();
                AddRuneEffects(rune);
                
                unitRunes.Add(rune.Name);
            }
            // Writes the list back so the stored Runes value goes through UpdateValue.
            UpdateValue(UnitAttr.Runes.ToString(), unitRunes);
        }

        /// <summary>
        /// Turns each effect entry of the rune into a composite effect that this unit both owns and
        /// sources.
        /// </summary>
        private void AddRuneEffects(Rune rune)
        {
            rune.Effects.ForEach(f =>
            {
                CompositeEffect effect = ObjectFactory.GenerateCompositeEffect(null, f);
                AddCompositeEffect(effect, this);
            });
        }

        /// <summary>
        /// Takes ownership of the effect, defaults its Source to this unit and stores it for the
        /// event hooks. OnStart effects fire once right away.
        /// </summary>
        public void AddCompositeEffect(CompositeEffect compositeEffect, Unit source = null)
        {
            Logger.Log($"[Unit] Added composite effect {compositeEffect} to Unit {Name}#{Id}. Source unit [{source}]");
            
            compositeEffect.SetOwner(this);
            compositeEffect.Source = source ?? this;
            ActiveCompositeEffects.Add(compositeEffect);

            if (compositeEffect.TriggerType == CompositeEffectData.TriggerType.OnStart)
            {
                compositeEffect.Trigger(null, null);
            }
        }
        
        /// <summary>
        /// OnEnd effects fire once before the effect is cleared, and clearing happens before the
        /// effect leaves the list.
        /// </summary>
        public void RemoveCompositeEffect(CompositeEffect compositeEffect)
        {
            Logger.Log($"[Unit] Removed composite effect {compositeEffect} from Unit {Name}#{Id}");

            if (compositeEffect.TriggerType == CompositeEffectData.TriggerType.OnEnd)
            {
                compositeEffect.Trigger(null, null);
            }

            compositeEffect.ClearEffect();
            ActiveCompositeEffects.Remove(compositeEffect);
        }

        /// <summary>
        /// Adds or merges a status effect. On a match, the existing instance absorbs the new one
        /// through Combine and is used from then on; otherwise the new effect is stored and
        /// applied. Unless hidden, OnUnitApplyStatusEffect fires exactly once on either path.
        /// </summary>
        public void ApplyStatusEffect(StatusEffect effect, Unit source = null, Ability ability = null)
        {
            if (effect == null)
            {
                Logger.LogError("[Unit] Status effect");
                return;
            }

            // An empty or null CombineGroup never matches, so ungrouped effects merge only by
            // Name.
            StatusEffect existingEffect = StatusEffects.FirstOrDefault(f => f.Name == effect.Name || (!string.IsNullOrEmpty(f.CombineGroup) && !string.IsNullOrEmpty(effect.CombineGroup) && f.CombineGroup == effect.CombineGroup));
            if (existingEffect != null)
            {
                existingEffect.Combine(effect);
                // Later steps, including the source hooks, work on the merged existing instance.
                effect = existingEffect;
                
                if (!effect.IsHidden) Trigger<OnUnitApplyStatusEffect>(Id, effect);
            }
            else
            {
                StatusEffects.Add(effect);
                effect.Apply(this, source);
            }

            // Only the new-effect path raises the event here, because the merge path already
            // raised it above.
            if (!effect.IsHidden)
            {
                if (existingEffect == null) Trigger<OnUnitApplyStatusEffect>(Id, effect);
            }

            UpdateStatusEffects();

            // Source hooks run only when both a source unit and an ability are given;
            // ApplySurrounded passes no ability, so its effect skips them.
            if (source != null && ability != null)
            {
                OnReceiveStatusEffect(ability, source, effect);
                source.OnInflictStatusEffect(ability, this, effect);
            }

            // Runs last, so an effect that is already expired after applying or merging is removed
            // at once.
            RemoveExpiredEffects();
        }

        /// <summary>
        /// Publishes the visible effects and asks the main flow to rebuild its order list, so turn
        /// order reflects the change.
        /// </summary>
        private void UpdateStatusEffects()
        {
            Trigger<OnUnitStatusEffectsUpdate>(Id, StatusEffects.Where(s => !s.IsHidden).ToList());
            MainGameFlow.s_instance.UpdateOrderList();
        }

        /// <summary>
        /// Clear events fire for each expired effect before removal. Unlike ClearStatusEffect, this
        /// neither calls Expire nor refreshes the order list.
        /// </summary>
        private void RemoveExpiredEffects()
        {
            StatusEffects.Where(s => s.IsExpired).ToList().ForEach(s => Trigger<OnUnitClearStatusEffect> (this, s));
            StatusEffects.RemoveAll(s => s.IsExpired);
            Trigger<OnUnitStatusEffectsUpdate>(Id, StatusEffects.Where(s => !s.IsHidden).ToList());
        }

        /// <summary>
        /// Resolves a parley result by effect name. Joke names give the enemy player one loot item,
        /// with rarity set by the name; one remark kills this unit and the other makes it switch
        /// sides. Unknown names return false with no effect, yet any non-empty name still wakes a
        /// minion.
        /// </summary>
        public bool ParleyEffectUsed(string effect)
        {
            bool success = false;
            if (string.IsNullOrEmpty(effect))
            {
                Logger.LogWarning("[Unit] Parley effect is empty.");
                return false;
            }
            switch (effect)
            {
                case "Charming Joke":
                    // EnemyPlayer is this unit's opponent, so the loot goes to the side that
                    // parleyed.
                    EnemyPlayer.AddLoot(EnemyPlayer.ObjectFactory.GenerateRandomLootOfRarity(Rarity.Common));
                    success = true;
                    break;
                case "Charming Joke 2":
                case "Charming Joke +":
                case "Hilarious Joke":
                    EnemyPlayer.AddLoot(EnemyPlayer.ObjectFactory.GenerateRandomLootOfRarity(Rarity.Uncommon));
                    success = true;
                    break;
                case "Charming Joke + 2":
                case "Hilarious Joke 2":
                    EnemyPlayer.AddLoot(EnemyPlayer.ObjectFactory.GenerateRandomLootOfRarity(Rarity.Rare));
                    success = true;
                    break;
                case "Seductive Remark":
                    // Health is zeroed before Death so that IsAlive already reads false during the
                    // death hooks.
                    Health = 0;
                    Death(this);
                    success = true;
                    break;
                case "Seductive Remark 2":
                    SwitchTeams();
                    success = true;
                    break;
            }
            // Reached for every non-empty name, whether or not it matched a case.
            if(this is Minion)
            {
                ((Minion)this).WakeUp();
            }
            return success;
        }

        /// <summary>
        /// Removes the first effect with this Name; no match does nothing.
        /// </summary>
        public void ClearStatusEffect(string id)
        {
            StatusEffect effect = StatusEffects.FirstOrDefault(e => e.Name == id);
            if(effect != null) ClearStatusEffect(effect);
        }

        /// <summary>
        /// Same as the Name overload, but matches on the effect's Id.
        /// </summary>
        public void ClearStatusEffect(int id)
        {
            StatusEffect effect = StatusEffects.FirstOrDefault(e => e.Id == id);
            if(effect != null) ClearStatusEffect(effect);
        }

        /// <summary>
        /// Expires, removes and announces one effect, then refreshes listeners and turn order.
        /// Effects not in the list are ignored, so a second call does nothing.
        /// </summary>
        public void ClearStatusEffect(StatusEffect effect)
        {
            if (!StatusEffects.Contains(effect)) return;

            effect.Expire();
            StatusEffects.Remove(effect);
            Trigger<OnUnitClearStatusEffect>(this, effect);
            UpdateStatusEffects();
        }

        /// <summary>
        /// Buffs are effects that are beneficial, have positive Stacks and are marked CanBeRemoved.
        /// A beneficial effect with negative Stacks counts as a debuff instead, and one with zero
        /// Stacks belongs to neither group.
        /// </summary>
        public void ClearAllBuffs()
        {
            List<StatusEffect> allBuffs = StatusEffects.Where(s => s.IsBeneficial && s.Stacks > 0 && s.ValueOf<bool>(StatusEffect.StatusAttr.CanBeRemoved.ToString())).ToList();
            if (allBuffs.Any())
            {
                allBuffs.ForEach(ClearStatusEffect);
            }
        }

        /// <summary>
        /// Debuffs are effects that are not beneficial or have negative Stacks, still limited to
        /// CanBeRemoved; the matches are copied first because ClearStatusEffect edits
        /// StatusEffects.
        /// </summary>
        public void ClearAllDebuffs()
        {
            List<StatusEffect> allDebuffs = StatusEffects.Where(s => (!s.IsBeneficial || s.Stacks < 0) && s.ValueOf<bool>(StatusEffect.StatusAttr.CanBeRemoved.ToString())).ToList();
            if (allDebuffs.Any())
            {
                allDebuffs.ForEach(ClearStatusEffect);
            }
        }

        /// <summary>
        /// Removes every effect marked CanBeRemoved, buff or not; all other effects remain.
        /// </summary>
        public void ClearAllStatusEffects()
        {
            List<StatusEffect> allEffects = StatusEffects.Where(s => s.ValueOf<bool>(StatusEffect.StatusAttr.CanBeRemoved.ToString())).ToList();
            if (allEffects.Any())
            {
                allEffects.ForEach(ClearStatusEffect);
            }
        }

        /// <summary>
        /// Queues modifiers for the next ability only; repeated calls add up until
        /// GetModifiedAbility consumes them.
        /// </summary>
        public void AddNextAbilityModifiers(List<ValueModifier> modifiers)
        {
            this.nextAbilityModifiers.AddRange(modifiers);
        }

        /// <summary>
        /// With no queued modifiers, the same ability object comes back. Otherwise it builds a new
        /// Ability with the same StaticId and Name, copies each attribute value and applies the
        /// queued modifiers. The queue is then emptied so they affect one cast only.
        /// </summary>
        public Ability GetModifiedAbility(Ability ability)
        {
            if (!this.nextAbilityModifiers.Any()) return ability;
            
            Ability clone = new Ability(ability.StaticId, 3, 0)
            {
                Name = ability.Name
            };
            foreach (KeyValuePair<string, Nest.Core.Domain.Data.Attribute> p in ability.Attributes)
            {
                clone.UpdateValue(p.Key, p.Value.Value.Value);
            }
            clone.AddModifiers(this.nextAbilityModifiers.ToList());
            this.nextAbilityModifiers.Clear();
            return clone;
        }

        /// <summary>
        /// Casts through the possibly modified copy, which gets this unit as owner. The range check
        /// and the OnAbilityCast hooks use the original ability, and a target outside range returns
        /// before any hook.
        /// </summary>
        public void UseAbility(Ability ability, Tile tile)
        {
            Ability modified = GetModifiedAbility(ability);
            modified.Owner = this;
            
            if (!ability.CanUseOnTile(Tile, tile)) return;
            
            OnAbilityCast(ability, tile);
            modified.UseOnTile(tile);
        }

        /// <summary>
        /// Replaces the ability list and claims each ability; abilities with an initial cooldown
        /// start on it, while others keep their current cooldown.
        /// </summary>
        public void SetAbilities(List<Ability> abilities)
        {
            Abilities.Clear();
            Abilities.AddRange(abilities);
            
            Abilities.ForEach(a =>
            {
                a.Owner = this;
                if (a.InitialCooldown > 0)
                {
                    a.CurrentCooldown = a.InitialCooldown;
                }
            });
        }

        /// <summary>
        /// Damage pipeline. It resolves the real source when a composite effect deals the damage
        /// and fires crit hooks, then computes the final amount through GameAPI from attack,
        /// defence and resistances. Last it reports immunity or zero damage, or subtracts the
        /// damage from Health and fires the damage hooks.
        /// </summary>
        public virtual void ReceiveDamage(int amount, NestObject source, bool isCrit, DamageType damageType = DamageType.Pure, DamageSourceType damageSourceType = DamageSourceType.Ability, Ability ability = null, bool isPure = false)
        {
            if (!IsAlive) return;
            
            NestObject cleanSource = source;
            // A composite effect deals damage on a unit's behalf, and EffectSource recovers that
            // unit so the hooks credit it; attack is still read from the raw source.
            if (source is CompositeEffect compositeEffect)
            {
                cleanSource = compositeEffect.EffectSource;
            }
            // Crit hooks fire before the final amount is computed, so they receive the incoming
            // amount.
            if (isCrit)
            {
                if (ability != null && cleanSource is Unit unit)
                {
                    OnReceiveCritical(ability, unit, amount);
                    unit.OnCritical(ability, this, amount);
                }
            }

            int sourceUnitLevel = ValueOf<int>(UnitAttr.Level.ToString());
            // A null source adds 0 attack.
            int sourceUnitAttack = source?.ValueOf<int>(UnitAttr.Attack.ToString()) ?? 0;
            int targetUnitDefense = ValueOf<int>(UnitAttr.Defense.ToString());
            ResistanceLevel physicalResistance = (ResistanceLevel) ValueOf<int>(UnitAttr.ResistPhysical.ToString());
            ResistanceLevel elementalResistance = (ResistanceLevel) ValueOf<int>(UnitAttr.ResistElemental.ToString());
            ResistanceLevel mentalResistance = (ResistanceLevel) ValueOf<int>(UnitAttr.ResistMental.ToString());

            // Damage from status effects ignores both attack and defence.
            if (damageSourceType == DamageSourceType.StatusEffect)
            {
                targetUnitDefense = 0;
                sourceUnitAttack = 0;
            }
            
            // damage calculations
            if(this is Minion) amount = GameAPI.CalculateDamage(sourceUnitLevel, amount, sourceUnitAttack, targetUnitDefense, damageType, physicalResistance, elementalResistance, mentalResistance); 
            else amount = GameAPI.CalculateDamageByMinion(sourceUnitLevel, amount, sourceUnitAttack, targetUnitDefense, damageType, physicalResistance, elementalResistance, mentalResistance); 

            // Immunity is decided from resistance level alone, so an immune target takes no damage
            // whatever amount was computed.
            if ((damageType == DamageType.Physical && physicalResistance == ResistanceLevel.Immune) || 
                 (damageType == DamageType.Elemental && elementalResistance == ResistanceLevel.Immune) ||
                 (damageType == DamageType.Mental && mentalResistance == ResistanceLevel.Immune))
            {
                Trigger<OnUnitImmune>(Id);
            }
            else if (amount > 0)
            {
                // Listeners get the new and old Health before the change; the new value can fall
                // below zero because nothing here clamps it.
                Trigger<OnUnitHealthUpdate>(Id, Health - amount, Health, (int) damageSourceType, source?.Id, 
                    (int) damageType, isCrit);
                // Damage is applied as a Subtraction modifier on Health rather than a direct
                // write.
                AddModifier(new ValueModifier(UnitAttr.Health.ToString(), amount,
                    ValueModifier.AttributeChangeType.Subtraction));

                // Damage hooks fire only when an ability and a unit source are both present.
                if (ability != null && cleanSource is Unit unit)
                {
                    OnReceiveDamage(ability, unit, amount);
                    unit.OnDamageTarget(ability, this, amount);
                }
            }
            else
            {
                Trigger<OnUnitTakeZeroDamage>(Id);
            }
        }

        /// <summary>
        /// Fires the reaction at a unit that triggered it. It needs the unit not stunned, with
        /// reactions left, a reaction ability and alive, plus a living source other than itself. A
        /// source that is itself reacting is refused, which stops two units from answering each
        /// other without end.
        /// </summary>
        public void React(Unit source = null)
        {
            if (IsStunned || Reactions <= 0 || Reaction == null || !IsAlive) return;
            if (source == null) return;
            if (source.Id == Id) return;
            if(source.IsReacting || !source.IsAlive) return;
                
            // The default aim is the source's tile; self-targeting reactions aim at their own tile
            // instead.
            Tile target = source?.Tile ?? Tile;
            if (Reaction.ValueOf<bool>(Ability.Attr.TargetsSelf.ToString()))
            {
                target = Tile;
            } 
            List<Tile> availableTiles = Reaction.AvailableTilesToCast(Tile);
            if (!availableTiles.Any()) return;
            // A target outside the castable tiles falls back to the first castable tile.
            if (!availableTiles.Contains(target))
            {
                target = availableTiles.First();
            }
            // A reaction with CastRange 1 fires only when its final target is the source's own
            // tile.
            if(Reaction.CastRange == 1 && source.Tile.Id != target.Id) return;
            
            // IsReacting stays set during the cast, so reactions it provokes in other units stop
            // at the source check above.
            IsReacting = true;
            Reactions--;
            Trigger<OnUnitReact>(Id);
            
            Reaction.UseOnTile(target);
            IsReacting = false;
        }

        /// <summary>
        /// Order matters. The killer's OnKill and this unit's death-passive effects run while it is
        /// still placed and active. The unit is then credited to the enemy player, taken off its
        /// tile, announced, marked inactive and destroyed.
        /// </summary>
        public void Death(NestObject source)
        {
            if (source is Unit opponent) opponent.OnKill(this);
            OnDeathPassiveTrigger();
            
            EnemyPlayer.Kill(this);
            Tile.RemovePlaceable(this);
            
            Trigger<OnUnitDeath>(Id);
            isActive = false;
            Destroy();
        }

        /// <summary>
        /// Leaves the board like Death, but runs no kill or death-passive hooks and reports to the
        /// owner's player, not the enemy.
        /// </summary>
        public void Escape()
        {
            Tile.RemovePlaceable(this);
            
            Trigger<OnUnitEscape>(Id);
            isActive = false;
            Destroy();

            ((Player) Owner.Player).Escape(this);
        }

        /// <summary>
        /// The heal amount comes from GameAPI.CalculateHealing with the source's attack and no
        /// defence, then Health is capped at MaxHealth. Example: Health 18, MaxHealth 20 and a
        /// computed heal of 5 give 20. Healing writes Health directly.
        /// </summary>
        public virtual void RestoreHealth(int amount, NestObject source, bool isCrit = false, Ability ability = null)
        {
            int sourceUnitAttack = source.ValueOf<int>(UnitAttr.Attack.ToString());
            int sourceUnitLevel = ValueOf<int>(UnitAttr.Level.ToString());
            int healAmount = GameAPI.CalculateHealing(sourceUnitLevel, amount, sourceUnitAttack, 0);
            
            // Announces the new and old Health before writing.
            Trigger<OnUnitHealthUpdate>(Id, Math.Min(Health + healAmount, MaxHealth), Health, 0, source?.Id, 1, isCrit);
            Health = Math.Min(Health + healAmount, MaxHealth);
            
            // Heal hooks receive the full computed amount, not the Health actually gained.
            if (ability != null && source is Unit sourceUnit)
            {
                OnReceiveHeal(ability, sourceUnit, healAmount);
                sourceUnit.OnHealTarget(ability, this, healAmount);
            }
        }

        /// <summary>
        /// Runs after the unit moves: it wakes the unit, fires tile-change effects for the new tile
        /// and then calls CheckPosition.
        /// </summary>
        protected override void OnTileChange()
        {
            OnTileChange(Tile);
            CheckPosition();
        }

        /// <summary>
        /// Removes the tracked Disadvantage effect and forgets it; does nothing when none is held.
        /// </summary>
        private void ClearSurrounded()
        {
            if(surroundedStatusEffect == null) return;
            
            ClearStatusEffect(surroundedStatusEffect);
            surroundedStatusEffect = null;
        }

        /// <summary>
        /// Applies one Disadvantage effect with this unit as its source; a second call while one is
        /// held does nothing.
        /// </summary>
        private void ApplySurrounded()
        {
            if(surroundedStatusEffect != null) return;
            
            surroundedStatusEffect = ((Player)Owner.Player).ObjectFactory.GenerateDefaultStatusEffect("Disadvantage");
            ApplyStatusEffect(surroundedStatusEffect, this);
        }

        public void CheckPosition()
        {
        }

        /// <summary>
        /// Fires start-of-combat effects for an awake unit; unlike the turn hooks, stun does not
        /// block them.
        /// </summary>
        internal void OnStartOfCombat()
        {
            if (IsSleeping) return;
            
            if (ActiveCompositeEffects != null && ActiveCompositeEffects.Any())
            {
                ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnStartOfCombat).ToList().ForEach(p =>
                {
                    if(IsAlive) p.Trigger(null);
                });
            }
        }

        /// <summary>
        /// Fires start-of-turn composite effects unless the unit is asleep or stunned; Upkeep calls
        /// it before cooldowns tick.
        /// </summary>
        internal void OnStartOfTurn()
        {
            if (IsSleeping || IsStunned) return;

            if (ActiveCompositeEffects != null && ActiveCompositeEffects.Any())
            {
                ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnStartOfTurn).ToList().ForEach(p =>
                {
                    if(IsAlive) p.Trigger(null);
                });
            }
        }
        
        /// <summary>
        /// Parley effects receive the parleying unit; only stun blocks them, so a sleeping unit
        /// still fires them.
        /// </summary>
        internal void OnParley(Unit unit)
        {
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any()) return;
            if (IsStunned) return;
            
            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnParley).ToList().ForEach(p =>
            {
                if(IsAlive) p.Trigger(null, unit);
            });
        }

        /// <summary>
        /// Attacker-side crit hook, called from the target's ReceiveDamage; sleep, stun and the
        /// Reaction tag do not block it.
        /// </summary>
        internal void OnCritical(Ability ability, Unit unit, int amount)
        {
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any()) return;
            
            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnCritical).ToList().ForEach(p =>
            {
                if(IsAlive) p.Trigger(ability, unit, amount);
            });
        }
        
        /// <summary>
        /// Fires death-passive effects without an IsAlive check, because Death calls it on a dying
        /// unit.
        /// </summary>
        private void OnDeathPassiveTrigger()
        {
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any()) return;

            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnDeathPassive).ToList().ForEach(p =>
            {
                p.Trigger(null,null);
            });
        }

        /// <summary>
        /// Kill effects receive the slain unit; asleep or stunned killers fire none.
        /// </summary>
        internal void OnKill(Unit unit)
        {
            if (IsSleeping || IsStunned) return;
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any()) return;

            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnKill).ToList().ForEach(p =>
            {
                if(IsAlive) p.Trigger(null, unit);
            });
        }

        /// <summary>
        /// Moving wakes a sleeping unit even when it has no effects; the early return only skips
        /// the effects.
        /// </summary>
        private void OnTileChange(Tile tile)
        {
            if (IsSleeping) UpdateValue(UnitStatus.Sleeping.ToString(), 0);
            
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any()) return;

            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnTileChange).ToList()
                .ForEach(p =>
                {
                    if (IsAlive) p.Trigger(null, null, -1, null, tile);
                });
        }

        /// <summary>
        /// Hits from abilities tagged Reaction fire no crit-received effects.
        /// </summary>
        private void OnReceiveCritical(Ability ability, Unit unit, int amount)
        {
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any() || ability.CurrentTags.Contains("Reaction")) return;

            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnReceiveCritical).ToList().ForEach(p =>
            {
                if (IsAlive) p.Trigger(ability, unit, amount);
            });
        }

        /// <summary>
        /// Dealing damage wakes the attacker, while Reaction-tagged abilities skip the
        /// damage-dealing effects.
        /// </summary>
        internal void OnDamageTarget(Ability ability, Unit unit, int amount)
        {
            if (IsSleeping) UpdateValue(UnitStatus.Sleeping.ToString(), 0);
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any() || ability.CurrentTags.Contains("Reaction")) return;

            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnDealingDamage).ToList()
                .ForEach(p => { if (IsAlive) p.Trigger(ability, unit, amount); });
        }
        
        /// <summary>
        /// Being hit wakes the unit, but a stunned unit fires no taking-damage effects.
        /// </summary>
        private void OnReceiveDamage(Ability ability, Unit unit, int amount)
        {
            if (IsSleeping) UpdateValue(UnitStatus.Sleeping.ToString(), 0);
            if (IsStunned) return;
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any() || ability.CurrentTags.Contains("Reaction")) return;

            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnTakingDamage).ToList().ForEach(p =>
            {
                if (IsAlive) p.Trigger(ability, unit, amount);
            });
        }

        /// <summary>
        /// Healer-side hook, called from the target's RestoreHealth with the computed heal amount.
        /// </summary>
        private void OnHealTarget(Ability ability, Unit unit, int amount)
        {
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any() || ability.CurrentTags.Contains("Reaction")) return;

            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnHealingTarget).ToList().ForEach(p =>
            {
                if (IsAlive) p.Trigger(ability, unit, amount);
            });
        }
        
        /// <summary>
        /// Being healed wakes the unit; stun or a Reaction-tagged ability blocks the effects.
        /// </summary>
        private void OnReceiveHeal(Ability ability, Unit unit, int amount)
        {
            if (IsSleeping) UpdateValue(UnitStatus.Sleeping.ToString(), 0);
            if (IsStunned) return;
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any() || ability.CurrentTags.Contains("Reaction")) return;

            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnReceiveHeal).ToList().ForEach(p =>
            {
                if (IsAlive) p.Trigger(ability, unit, amount);
            });
        }
        
        /// <summary>
        /// Cast effects receive the first unit on the target tile, or null for an empty tile,
        /// together with the tile.
        /// </summary>
        internal void OnAbilityCast(Ability ability, Tile tile)
        {
            if (IsSleeping || IsStunned) return;
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any() || ability.CurrentTags.Contains("Reaction")) return;

            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnCastingSpell).ToList().ForEach(p =>
            {
                Unit target = null;
                if(tile.Placeables.Any(pl => pl is Unit)) target = tile.Placeables.First(pl => pl is Unit) as Unit ;
                
                if (IsAlive) p.Trigger(ability, target, -1, null, tile);
            });
        }
        
        /// <summary>
        /// For a hero, a positive PowerCost is added to the owner's parley meter before the sleep
        /// and stun checks, so it counts even when the effects are blocked.
        /// </summary>
        internal void OnAbilityApply(Ability ability, Unit unit)
        {
            if (this is Hero)
            {
                int powerCost = 0;
                if (ability != null && ability.PowerCost > 0)
                {
                    powerCost = ability.PowerCost;
                }

                if (powerCost > 0) ((Player) Owner.Player).AddParleyMeterFill(powerCost);
            }

            if (IsSleeping) UpdateValue(UnitStatus.Sleeping.ToString(), 0);
            if (IsStunned) return;
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any() || ability.CurrentTags.Contains("Reaction")) return;

            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnApplyingAbility).ToList().ForEach(p =>
            {
                if (IsAlive) p.Trigger(ability, unit, -1, null, unit?.Tile);
            });
        }
        
        /// <summary>
        /// Inflicter-side hook, called from the target's ApplyStatusEffect with the applied or
        /// merged effect.
        /// </summary>
        internal void OnInflictStatusEffect(Ability ability, Unit unit, StatusEffect statusEffect)
        {
            if (IsSleeping || IsStunned) return;
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any() || ability.CurrentTags.Contains("Reaction")) return;

            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnInflictingStatusEffect).ToList().ForEach(p =>
            {
                if (IsAlive) p.Trigger(ability, unit, -1, statusEffect);
            });
        }
        
        /// <summary>
        /// Receiving a status effect wakes the unit; stun blocks the effects.
        /// </summary>
        private void OnReceiveStatusEffect(Ability ability, Unit unit, StatusEffect statusEffect)
        {
            if (IsSleeping) UpdateValue(UnitStatus.Sleeping.ToString(), 0);
            if (IsStunned) return;
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any() || ability.CurrentTags.Contains("Reaction")) return;

            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnReceiveStatusEffect).ToList().ForEach(p =>
            {
                if (IsAlive) p.Trigger(ability, unit, -1, statusEffect);
            });
        }
        
        /// <summary>
        /// Effects for this unit dodging; asleep or stunned units fire none.
        /// </summary>
        internal void OnDodge(Ability ability, Unit unit)
        {
            if (IsSleeping || IsStunned) return;
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any() || ability.CurrentTags.Contains("Reaction")) return;

            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnDodge).ToList().ForEach(p =>
            {
                if (IsAlive) p.Trigger(ability, unit);
            });
        }
        
        /// <summary>
        /// Effects for this unit's target dodging; asleep or stunned units fire none.
        /// </summary>
        internal void OnTargetDodge(Ability ability, Unit unit)
        {
            if (IsSleeping || IsStunned) return;
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any() || ability.CurrentTags.Contains("Reaction")) return;
            
            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnTargetDodge).ToList().ForEach(p =>
            {
                if (IsAlive) p.Trigger(ability, unit);
            });
        }
        
        /// <summary>
        /// Effects for this unit resisting a status effect, which they receive along with the other
        /// unit.
        /// </summary>
        internal void OnResist(Ability ability, Unit unit, StatusEffect statusEffect)
        {
            if (IsSleeping || IsStunned) return;
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any() || ability.CurrentTags.Contains("Reaction")) return;

            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnResist).ToList().ForEach(p =>
            {
                if (IsAlive) p.Trigger(ability, unit, -1, statusEffect);
            });
        }
        
        /// <summary>
        /// Effects for this unit's target resisting a status effect.
        /// </summary>
        internal void OnTargetResist(Ability ability, Unit unit, StatusEffect statusEffect)
        {
            if (IsSleeping || IsStunned) return;
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any() || ability.CurrentTags.Contains("Reaction")) return;

            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnTargetResist).ToList().ForEach(p =>
            {
                if (IsAlive) p.Trigger(ability, unit, -1, statusEffect);
            });
        }

        /// <summary>
        /// Fires every OnReceiveCritical effect with no ability or unit, outside the damage path.
        /// </summary>
        public void AutoTrigger()
        {
            if (ActiveCompositeEffects == null || !ActiveCompositeEffects.Any()) return;

            ActiveCompositeEffects.Where(p => p.TriggerType == CompositeEffectData.TriggerType.OnReceiveCritical).ToList().ForEach(p =>
            {
                if (IsAlive) p.Trigger(null);
            });
        }
    }
}
