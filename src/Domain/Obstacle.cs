/*
 * Models a board obstacle that occupies and blocks a tile, can be pushed, and takes damage like a
 * unit when Destructable is set. Health and MaxHealth live in the inherited value store under the
 * unit attribute keys, so modifiers added to that store change them. When health reaches 0,
 * ReceiveDamage casts the obstacle's destroy ability once on its tile, with the attacker as owner.
 * It then removes the obstacle from the tile, raises OnObstacleDestroyed and destroys it.
 */
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using Nest.Core.Logging;
using System.Collections.Generic;


namespace UntamedTactics.Domain
{
    public class Obstacle : Placeable, IAttackable
    {

        public delegate void OnObstacleDestroyed(Obstacle unit);
        public delegate void OnUnitImmune(int unit);
        public delegate void OnUnitSummoned(int unitId);


        public int Health { get => ValueOf<int>(Unit.UnitAttr.Health.ToString()); set => UpdateValue(Unit.UnitAttr.Health.ToString(), value);}
        public int MaxHealth { get => ValueOf<int>(Unit.UnitAttr.MaxHealth.ToString()); set => UpdateValue(Unit.UnitAttr.MaxHealth.ToString(), value); }
        public bool IsAlive { get => Health > 0; }
        /// <summary>
        /// The constructor assigns all four of these, so the initial values here are replaced for
        /// every instance.
        /// </summary>
        public ModVar<string> ObstacleId = new ModVar<string>("none", "obstacleid");
        public ModVar<bool> Destructable = new ModVar<bool>(true, "destructable");
        public ModVar<bool> DisablesTile = new ModVar<bool>(true, "disablestile");
        public ModVar<bool> IsUntargetable = new ModVar<bool>(true, "isuntargetable");
        /// <summary>
        /// Guards the destroy ability so it is cast at most once, even if ReceiveDamage runs again
        /// with health at or below 0.
        /// </summary>
        private bool triggeredAbility = false;

        public Obstacle(string obstacleId, bool destructable, int health, bool movable, bool disablesTile, bool isUntargetable) : base("Obstacle")
        {
            ObstacleId.Value = obstacleId;
            Destructable.Value = destructable;
            IsUntargetable.Value = isUntargetable;
            Movable.Value = movable;
            DisablesTile.Value = disablesTile;
            Health = health;
            MaxHealth = health;
        }

        public NestObject SourceComponent { get => this; }

        public override bool BlocksTile
        {
            // Always true, whatever DisablesTile holds.
            get { return true; }
        }

        public void ReceiveDamage(int amount, NestObject source, bool isCrit, DamageType damageType = DamageType.Pure, DamageSourceType damageSourceType = DamageSourceType.Ability, Ability ability = null, bool isPure = false)
        {
            // An indestructible obstacle only raises OnUnitImmune; its health is left untouched
            // and no health event is sent.
            if (!Destructable)
            {
                Trigger<OnUnitImmune>(this.Id);
                return;
            }

            // The level and the attack are read from the source; without one, both are 0.
            int attackerLvl       = source?.ValueOf<int>(Unit.UnitAttr.Level.ToString()) ?? 0;
            int attackerStat      = source?.ValueOf<int>(Unit.UnitAttr.Attack.ToString()) ?? 0;
            int modifiedAmount = GameAPI.CalculateDamage(attackerLvl, amount, attackerStat, 0);

            // The health event is raised before the modifier is added, so listeners get the
            // expected value Health - modifiedAmount and the current Health. For example, 10
            // health and 4 damage reports 6 and 10.
            Trigger<OnUnitHealthUpdate>(this.Id, this.Health - modifiedAmount, this.Health, 
                                        damageSourceType,
                                        source?.Id, damageType, isCrit);
            
			// Then, add the ABSOLUTE modifier
			this.AddModifier(new ValueModifier(Unit.UnitAttr.Health.ToString(), modifiedAmount, ValueModifier.AttributeChangeType.Absolute));

			if (this.Health <= 0)
            {
                Logger.LogWarning("Obstacle destroyed.");
                // The flag is set before casting, and even when no ability ends up cast (such as
                // with a null source), so the destroy ability is never tried twice.
                if (!triggeredAbility)
                {
                    triggeredAbility = true;
                    string abilityName = ValueOf<string>(Unit.UnitAttr.DestroyAbility.ToString());
                    // Casting comes before RemovePlaceable because the ability is used on this
                    // obstacle's Tile.
                    CastAbility(source, abilityName);
                }
                Tile.RemovePlaceable(this);
                Trigger<OnObstacleDestroyed>(Id);
                Destroy();
            }
        }
        public void RestoreHealth(int amount, NestObject source, bool isCrit = false, Ability ability = null)
        {
            
        }

        public override List<Tile> PushAway(Tile origin, int steps, NestObject source = null)
        {
            Logger.Log($"{source?.Name}#{source?.Id} pushed unit {Name}#{Id} from {origin.Id} for {steps}.", LogLevel.Debug);
            Trigger<OnUnitPushStart>(Id);

            // The shove direction runs from origin toward the current tile, so the obstacle moves
            // steps tiles away from origin.
            return Shove(Util.CalculateDirection(origin, Tile), steps, source);
        }

        public void CastAbility(NestObject source, string id)
        {
            // Only a Unit source with a non-empty id casts. The ability is built by the owning
            // player's ObjectFactory and is owned by the attacking unit.
            if (source != null && !string.IsNullOrEmpty(id) && source is Unit)
            {
                Logger.LogWarning("Obstacle using ability " + id + ".");
                Unit unitSource = source as Unit;
                Player player = unitSource.Owner.Player as Player;
                Ability usedAbility = player.ObjectFactory.GenerateDefaultAbility(id);
               usedAbility.Owner = unitSource;
                usedAbility.UseOnTile(Tile);

            }
        }

    }
}
