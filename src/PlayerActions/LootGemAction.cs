/*
 * Offers a gem as loot, held in the Gem field. Use forwards the receiving hero's id and the second
 * parameter as text to the callback. Weight is always one and no target tile is needed.
 */
using System;
using System.Collections.Generic;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using UntamedTactics.Domain;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;

namespace UntamedTactics.PlayerActions
{
    public class LootGemAction : PlayerAction
    {
        private readonly Action<int, string> callback;
        public ModVar<Gem> Gem = new ModVar<Gem>(null, "Gem");

        public LootGemAction(Player player, Gem gem, Action<int, string> callback = null) : base("LootGem", player)
        {
            Gem.Value = gem;
            this.callback = callback;
        }

        public override double Weight(params object[] parameters)
        {
            return 1;
        }

        public override IEnumerator<IFlowResponse> Use(params object[] parameters)
        {
            // The first parameter may be a Hero or a value whose string parses to a hero id; the
            // second is passed on through ToString.
            var id = parameters[0] as Hero != null ? (parameters[0] as Hero).Id : int.Parse(parameters[0].ToString());
            var abilityId = parameters[1].ToString();
            callback.Invoke(id, abilityId);
            yield break;
        }

        public override bool RequiresTarget => false;
    }
}
