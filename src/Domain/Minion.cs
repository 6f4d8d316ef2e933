/*
 * Drives an AI-controlled enemy unit that starts asleep. It wakes on damage, on healing, or when a
 * hero is within sleep range. Each turn, ActHandler fires tile effects and upkeep, then ActRoutine
 * runs a fresh closest-target AI behaviour if the minion is alive and ends the turn. When the
 * minion dies, it can drop its loot as a pickup on its tile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Components.Grid;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using Nest.Core.Flows;
using Nest.Core.Util;
using UntamedTactics.Overworld.Domain;
using UntamedTactics.Overworld.Domain.GameDesign.Battle;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;
using UntamedTactics.MinionBehaviour;
using ILogger = Nest.Core.Logging.ILogger;
using Action = System.Action;

namespace UntamedTactics.Domain
{
    public class Minion : Unit
    {
        public ModVar<string> MinionId =
            new ModVar<string>("none", "minionid");
        
        public List<LootItem> Loot = new List<LootItem>();
        public List<Rune> Runes = new List<Rune>();
            
        public List<int> TileStateAfterMovement = new List<int>(); 
        
        public override string UniqueId => MinionId.Value;

        /// <summary>
        /// Write-only; it stores the path as tile ids in the MovementPath attribute.
        /// </summary>
        public List<Tile> CurrentMovementPath
        {
            set
            {
                MovementPath = value.Select(t => t.Id).ToList();
            }
        }
 
        public List<int> MovementPath 
        {
            get => ValueOf<List<int>>(UnitAttr.MovementPath.ToString()); 
            set => UpdateValue(UnitAttr.MovementPath.ToString(), value);
        }
        
        private IMinionBehaviour minionBehaviour;

        public Minion(string staticId, List<Ability> abilities = null, Ability reaction = null, int overworldId = 0, Context context = null, PlayerActor owner = null, bool movable = true) : base(
            "Minion", abilities, reaction, overworldId, context, owner)
        {
            MinionId.Value = staticId;
            Movable.Value = movable;
            // Every minion starts with Sleeping status 1.
            UpdateValue(UnitStatus.Sleeping.ToString(), 1);
        }

        public override string ToString()
        {
            return $"Minion #{Id} OW#{OverworldId} ({MinionId})";
        }

        public override bool BlocksTile => true;

        /// <summary>
        /// Tile effects and Upkeep run here, before the coroutine starts, even for a dead minion;
        /// Act has already raised the turn trigger.
        /// </summary>
        protected override Coroutine ActHandler()
        {
            Tile.TriggerEffectOnTile();

            Upkeep(); 
        
            return new Coroutine(ActRoutine());
        }
        
        protected IEnumerator<IFlowResponse> ActRoutine()
        {
            // A new behaviour is built each turn, so no behaviour state carries between turns.
            minionBehaviour = new GeneralAIBehaviour(new MinionBehaviour.TargetSelectors.ClosestTarget(this));
            
            if (IsAlive)
                yield return new Coroutine(minionBehaviour.OnPlay(this));
                
            yield return null;
            // Runs even for a dead minion, after one empty yield.
            OnEndOfTurn();
        }
        
        public override void ReceiveDamage(int amount, NestObject source, bool isCrit, DamageType damageType = DamageType.Pure, DamageSourceType damageSourceType = DamageSourceType.Ability, 
            Ability ability = null, bool isPure = false)
        {
            if (!IsAlive) return;
            
            // Wakes before damage is applied, so even a lethal hit wakes it.
            WakeUp();

            base.ReceiveDamage(amount, source, isCrit, damageType, damageSourceType, ability, isPure);

            if (Health > 0) return;
            Death(source);

            // Loot drops only if there is an enemy player, the loot list is non-empty, that enemy
            // has not won and the owner is alive.
            if (EnemyPlayer != null)
            {
                if (Loot != null && Loot.Any())
                {
                    if (!EnemyPlayer.Won && (Owner.Player as Player).IsAlive)
                    {
                        (Owner.Player as Player).ObjectFactory
                        .GenerateLootPickup(Loot, Tile);
                    }
                }
            }
        }

        public override void RestoreHealth(int amount, NestObject source, bool isCrit = false, Ability ability = null)
        {
            base.RestoreHealth(amount, source, isCrit, ability);
            
            WakeUp();
        }

        /// <summary>
        /// Sets the Sleeping status value and the IsSleeping flag together, as WakeUp does, so the
        /// two stay in step.
        /// </summary>
        public void DetermineHeroProximity()
        {
            if (GameAPI.IsHeroWithinSleepRange(this))
            {
                WakeUp();
            }
            else
            {
                UpdateValue(UnitStatus.Sleeping.ToString(), 1);
                IsSleeping = true;
            }

        }

        public void WakeUp()
        {
            UpdateValue(UnitStatus.Sleeping.ToString(), 0);
            IsSleeping = false;
        }
    }    
}
