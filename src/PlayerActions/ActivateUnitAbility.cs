/*
 * Wraps one unit ability as a targeted player action. The constructor computes the legal target
 * tiles once from the unit's tile, Weight scores a chosen tile through the ability, and Use casts
 * the ability on that tile. A target can arrive as a Tile or as any value whose string form parses
 * to a tile id, and both kinds are matched against the stored target list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using Nest.Core.Logging;
using UntamedTactics.Domain;

namespace UntamedTactics.PlayerActions
{
    public class ActivateUnitAbility : PlayerAction
    {
        public readonly Ability ability;
        private readonly Action<Ability, Tile> onUse;
        private Unit unit;
        public ModVar<AbilityData> AbilityData = new ModVar<AbilityData>(null, "abilitydata");

        /// <summary>
        /// The target list is computed here from the unit's tile at construction time and is not
        /// refreshed later, while Weight reads the unit's tile when it is called.
        /// </summary>
        public ActivateUnitAbility(Unit unit, Ability ability, Action<Ability, Tile> onUse = null) : base(
            "ActivateAbility", unit.Owner.Player, ability.AvailableTilesToCast(unit.Tile).Cast<NestObject>().ToList())
        {
            this.ability = ability;
            this.onUse = onUse;
            this.unit = unit;
            AbilityData.Value = ability; //sets the ability data of this action to cast
        }

        public override double Weight(params object[] parameters)
        {
            Tile tile = parameters[0] as Tile;
            // Example: a parameter of "42" is not a Tile, so it parses to id 42; a non-numeric
            // string makes int.Parse throw.
            var id = tile != null ? tile.Id : int.Parse(parameters[0].ToString());
            // First throws if the id is not among the available targets, whereas Use logs a
            // warning and stops.
            Tile target = AvailableTargets.First(t => t.Id == id) as Tile;
            return ability.Weight(unit.Tile, target);
        }

        public override IEnumerator<IFlowResponse> Use(params object[] parameters)
        {
            Logger.Log($"Available targets ({AvailableTargets.Count}): ", Logger.Level.DEBUG);
            AvailableTargets.ForEach(v => Logger.Log($"{v.Id}", Logger.Level.DEBUG));
            Logger.Log($"Parameters received ({parameters.Length})", Logger.Level.DEBUG);
            parameters.ToList().ForEach(p => Logger.Log($"{p}", Logger.Level.DEBUG));
            var id = parameters[0] as Tile != null ? (parameters[0] as Tile).Id : int.Parse(parameters[0].ToString());
            var target = AvailableTargets.FirstOrDefault(t => t.Id == id);
            // An id outside the target list ends the action without casting and without calling
            // onUse.
            if (target == null)
            {
                Logger.LogWarning("Ability was unable to cast, no available tiles or illegal tile chosen. " + Environment.StackTrace);
                yield break;
            }

            unit.UseAbility(ability, target as Tile);
            // onUse runs only after the unit has used the ability, and only when a callback was
            // given.
            onUse?.Invoke(ability, target as Tile);
        }

        public override bool RequiresTarget => true;
        
        public override string ToString()
        {
            return $"Cast {ability.GetType()}";
        }
    }
}
