/*
 * Runs a player-controlled battle unit. Each turn, ActRoutine does upkeep and resets per-turn
 * state, or marks everything used if the hero is stunned. It then loops in MainHeroTurn:
 * AvailableActions builds the choices, the owner picks one, and the player's loot handler runs,
 * until the turn ends. Callbacks attached to each action record what was used in HasMoved,
 * usedAbilities, AbilityCasts and UsedItems, which later calls read. Power is a clamped resource
 * that abilities spend and each turn refills. Rune effects are tracked by rune id so that
 * unequipping removes the same effect instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UntamedTactics.Abilities;
using UntamedTactics.Domain;
using Nest.Components.Grid;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using Nest.Core.Flows;
using Nest.Core.Logging;
using Nest.Core.Util;
using UntamedTactics.Overworld.Domain;
using UntamedTactics.Overworld.Domain.GameDesign.Battle;
using UntamedTactics.Generation; // for ObjectFactory
using UntamedTactics.Overworld.Domain.GameDesign.Loot;
using UntamedTactics.PlayerActions;

namespace UntamedTactics.Domain
{
    public class Hero : Unit, ILooter, IGameActor
    {
        public enum HeroAttr
        {
            Power,
            PowerMax,
            MovedPoints
        }

        /// <summary>
        /// Starts with "UnitOwner" but the constructor overwrites it with the static id, which
        /// UniqueId also returns.
        /// </summary>
        public ModVar<string> HeroId =
            new ModVar<string>("UnitOwner", "heroid");
    
        /// <summary>
        /// Holds the constructor's abilities cast to AbilityData; AvailableActions filters
        /// base.AvailableAbilities, not this field.
        /// </summary>
        public ModVar<List<AbilityData>> AvailableAbilities =
            new ModVar<List<AbilityData>>(null, "availableabilities");
        
        public int Power
        {
            get => ValueOf<int>(HeroAttr.Power.ToString());
            set => UpdateValue(HeroAttr.Power.ToString(), value);
        }
        
        public int PowerMax
        {
            get => ValueOf<int>(HeroAttr.PowerMax.ToString());
            set => UpdateValue(HeroAttr.PowerMax.ToString(), value);
        }

        public List<Item> Items = new List<Item>();
        public List<Rune> Runes = new List<Rune>();

        /// <summary>
        /// Maps each equipped rune id to the effect instances EquipRune created; a rune id already
        /// present makes Add throw.
        /// </summary>
        private readonly IDictionary<int, List<CompositeEffect>> RuneEffects
            = new System.Collections.Concurrent.ConcurrentDictionary<int, List<CompositeEffect>>();
        
        /// <summary>
        /// Counts casts per ability name; turn start never clears it.
        /// </summary>
        public IDictionary<string, int> AbilityCasts = new Dictionary<string, int>();
        /// <summary>
        /// Ids of items consumed this battle; AvailableActions skips them, and
        /// UpdateEquippedItemsAfterCombat unequips them.
        /// </summary>
        public List<int> UsedItems = new List<int>();
        public List<Item> GainedItems = new List<Item>();

        public bool HasMoved;

        public bool IsPlaying =>
            Player.SelectedHero?.Id == Id;

        /// <summary>
        /// Static ids used this turn, so each ability or item ability is offered at most once per
        /// turn; cleared at turn start.
        /// </summary>
        private readonly List<string> usedAbilities = new List<string>();

        public Hero(string staticId, List<Ability> abilities, Ability reaction,
            int overworldId, Context context = null, PlayerActor owner = null) : base(
            "Hero", abilities, reaction, overworldId, context, owner)
        {
            AvailableAbilities.Value = abilities
                .Select(a => (AbilityData) a)
                .ToList();

            HeroId.Value = staticId;
            PowerMax = GlobalSettings.PowerHeroMax;
        }

        public override string ToString()
        {
            return $"Hero #{Id} OW#{OverworldId} ({HeroId})";
        }

        public override bool BlocksTile => true;

        public Player Player => 
            Owner.Player as Player;

        public Player PlayerLooter => Player;

        int IGameActor.Initiative => ValueOf<int>(UnitAttr.Initiative.ToString());
        public override string UniqueId => HeroId.Value;

        protected override void OnCreate()
        {
            base.OnCreate();
            Abilities.ForEach(a => a.Owner = this);
        }

        protected override void OnReceiveContext()
        {
        }

        private void OnDeath()
        {
            Player.HeroDeath();
        }

        /// <summary>
        /// Turns each rune effect into a CompositeEffect, applies it with this hero as source, and
        /// keeps the list for UnequipRune.
        /// </summary>
        public void EquipRune(Rune rune)
        {
            Runes.Add(rune);
            var effects = rune.Effects
                .Select(r => ObjectFactory.GenerateCompositeEffect(null, r))
                .ToList();
            
            effects.ForEach(f =>
            {
                AddCompositeEffect(f, this);
            });
            
            RuneEffects.Add(rune.Id, effects);
        }

        /// <summary>
        /// Stops with a warning if the rune is missing from Runes or from RuneEffects; otherwise it
        /// removes the mapping, then the effects, then the rune.
        /// </summary>
        public void UnequipRune(int runeId)
        {
            var rune = Runes.FirstOrDefault(r => r.Id == runeId);
            if (rune == null)
            {
                Logger.LogWarning($"UnitOwner has no rune with id {runeId} equipped.");
                return;
            }
            
            if (!RuneEffects.ContainsKey(runeId))
            {
                Logger.LogWarning($"[Hero] Hero {this} has no rune with id {rune} equipped.");
                return;
            }

            var effects = RuneEffects[runeId];
            RuneEffects.Remove(runeId);
            effects.ForEach(RemoveCompositeEffect);
            Runes.Remove(rune);
        }

        public void Loot(List<Pickup> pickups)
        {
            pickups.ForEach(p => p.Loot(this));
        }

        protected override Coroutine ActHandler()
        {
            return new Coroutine(ActRoutine());
        }

        /// <summary>
        /// Clamps to 0..PowerMax: Power 3, PowerMax 5, val +4 gives 5; val -5 gives 0.
        /// </summary>
        public void AdjustPower(int val)
        {
            Power = Mathf.Clamp(Power + val, 0, PowerMax);
        }

        /// <summary>
        /// Gained items are equipped first, then used item ids are unequipped, both through the
        /// player's overworld API.
        /// </summary>
        public void UpdateEquippedItemsAfterCombat()
        {
            for (int i = 0; i < GainedItems.Count; i++)
            {
                PlayerLooter.OverworldApi.EquipItem(GainedItems[i], OverworldId);
            }
            for (int i = 0; i < UsedItems.Count; i++)  
            {
                PlayerLooter.OverworldApi.UnequipItem(UsedItems[i], OverworldId);
            }
        }

        private void CastAbility(Ability ability)
        {
            if (!AbilityCasts.ContainsKey(ability.Name))
                AbilityCasts.Add(ability.Name, 1);
            else AbilityCasts[ability.Name]++;
        }

        public List<PlayerAction> AvailableActions()
        {
            var actions = new List<PlayerAction>();
            // A stunned hero gets an empty list, which makes MainHeroTurn end the turn.
            if (IsStunned) return actions;

            if (MovePointsRemaining > 0)
            {
                var moveAbility = new MoveUnitAction(this, MovePointsRemaining)
                {
                    Owner = this
                };

                // The move callback sets HasMoved once a tile is chosen.
                actions.Add(
                    new ActivateUnitAbility(this, moveAbility,
                        (ability, tile) => HasMoved = true));
            }

            // Keeps abilities unused this turn with PowerCost at most Power, and needs Power above
            // 0 unless the cost is negative. At Power 0, cost 0 is dropped and cost -2 is kept; at
            // Power 3, cost 3 is kept and cost 4 is dropped.
            var posAbilities = base.AvailableAbilities
                .Where(a => !usedAbilities.Contains(a.StaticId) &&
                            a.PowerCost <= Power &&
                            (a.PowerCost < 0 || Power != 0)
                )
                .ToList();

            posAbilities.ForEach(a =>
            {
                actions.Add(new ActivateUnitAbility(this, a,
                    (ability, tile) =>
                    {
                        usedAbilities.Add(ability.StaticId);
                        CastAbility(ability);
                    }));
            });

            if (Items.Any())
            {
                Items.ForEach(i =>
                {
                    if (UsedItems.Contains(i.Id))
                        return;
                    // Each item yields a fresh ability, made Free with one charge; it is skipped
                    // if its static id was already used this turn.
                    var ability = ObjectFactory.GenerateAbility(i.AbilityData);
                    if (usedAbilities.Contains(ability.StaticId))
                        return;
                    
                    ability.UpdateValue(Ability.Attr.Category.ToString(), AbilityCategory.Free);
                    ability.UpdateValue(Ability.Attr.Charges.ToString(), 1);
                    ability.Owner = this;
                    
                    actions.Add(new ActivateUnitAbility(this, ability,
                        (chosenAbility, tile) =>
                        {
                            usedAbilities.Add(ability.StaticId);
                            
                            // UseOnTile has taken the cost once: a cost of 2 at Power 4 leaves 2.
                            // A negative PowerCost drains all remaining Power instead of adding it.
                            if(ability.PowerCost < 0)
                                Power = 0;
                            
                            CastAbility(ability);
                            // The item leaves Items and its id joins UsedItems only after the
                            // ability is actually used.
                            Items.Remove(i);
                            UsedItems.Add(i.Id);
                        }));
                });
            }

            // Collects active interactables on every neighbouring tile into a single
            // InteractAction.
            var adjacentInteractables = Tile.AllNeighbours
                .SelectMany(t => (t as Tile).Placeables
                    .Where(p => p is IInteractable && (p as IInteractable).IsActive))
                .Cast<IInteractable>()
                .ToList();

            if (adjacentInteractables.Any())
            {
                actions.Add(new InteractAction(this, Owner.Player as Player,
                    adjacentInteractables));
            }

            var player = Owner.Player as Player;

            if (player.ParleyMeterActive)
            {
                // Targets the living minions of Context.Players[1]. The callback spends val,
                // applies the effect through a default ability on the minion's tile unless that
                // minion already used it, then raises OnParley.
                var action = new ParleyAction(player, ((Context.Players[1].Player as Player).MinionsAlive.Where(m => m.IsAlive).ToList()), (m, eff, val) =>
                {
                    player.UsedParley(val); 
                    if (!m.ParleyEffectUsed(eff))
                    {
                        var ability = player.ObjectFactory.GenerateDefaultAbility(eff);
                        ability.Owner = this;
                        UseAbility(ability, m.Tile);
                    }

                    OnParley(this);
                });
                actions.Add(action);
            }

            // Escape is offered only when the player should escape and the hero stands on an
            // objective-relevant tile.
            if (player.ShouldEscape && Tile.IsObjectiveRelevant)
            {
                actions.Add(new UnitEscape(this));
            }

            return actions;
        }

        /// <summary>
        /// Clears per-turn flags, gains the per-turn Power, zeroes MovedPoints and fires the
        /// current tile's effect.
        /// </summary>
        private void OnTurnStart()
        {
            HasMoved = false;
            usedAbilities.Clear();

            AdjustPower(GlobalSettings.PowerHeroGainPerTurn);
            MovedPoints = 0;
            Tile.TriggerEffectOnTile();
        }
        /// <summary>
        /// Marks every ability used, sets HasMoved and fills MovedPoints up to Move so nothing can
        /// act. Reactions drop to 0, but Power is still gained.
        /// </summary>
        private void OnTurnStartStunned()
        {
            HasMoved = true;
            usedAbilities.Clear();
            foreach (var a in Abilities)
                usedAbilities.Add(a.StaticId);
            
            AdjustPower(GlobalSettings.PowerHeroGainPerTurn);
            MovedPoints = ValueOf<int>(UnitAttr.Move.ToString());
            Reactions = 0;
            Tile.TriggerEffectOnTile();
        }

        /// <summary>
        /// A dead hero skips Upkeep; a stunned one skips MainHeroTurn and OnEndOfTurn.
        /// </summary>
        protected IEnumerator<IFlowResponse> ActRoutine()
        {
            if (!IsAlive) yield break; 
            Upkeep(); 

            if (IsStunned)
            {
                OnTurnStartStunned();
                yield break;
            }
            
            OnTurnStart();
            
            yield return new Coroutine(MainHeroTurn());
            
            OnEndOfTurn();
            
            yield return null;
            yield return null;
        }

        protected IEnumerator<IFlowResponse> MainHeroTurn()
        {
            var endedTurn = false;
            // The EndTurnAction callback flips this flag, which is the normal exit from the loop.
            void OnUnitEndTurn() => endedTurn = true;
            if (IsStunned)
                endedTurn = true;
            
            do
            {
                var actions = AvailableActions();
                if (actions == null || !actions.Any())
                {
                    endedTurn = true;
                    break;
                }

                // End Turn is appended only after the empty check, so a list with nothing else
                // ends the turn without asking.
                actions.Add(new EndTurnAction(Owner.Player as Player, OnUnitEndTurn));
                yield return new WaitForPlayerResponse(actions, Owner);

                yield return new Coroutine((Owner.Player as Player).LootHandler());

                if (Context.AlivePlayers.Count > 1)  // seems silly but avoids problem with all dying at same time
                {
                    // Any alive player having won ends the turn.
                    if (Context.AlivePlayers.Any(p => (p.Player as Player).Won))
                    {
                        endedTurn = true;
                    }
                }
            } while (!endedTurn && IsAlive);
        }

        public override void ReceiveDamage(int amount, NestObject source, bool isCrit,
            DamageType damageType = DamageType.Pure, 
            DamageSourceType damageSourceType = DamageSourceType.Ability, 
            Ability ability = null, bool isPure = false)
        {
            // Damage to an already dead hero is ignored, so OnDeath and Death run once.
            if (!IsAlive) return;
            base.ReceiveDamage(amount, source, isCrit, damageType, damageSourceType, ability, isPure);
            
            if (Health > 0) return;
            
            // The player's HeroDeath runs before Death(source).
            OnDeath();
            Death(source);
        }
    }
}
