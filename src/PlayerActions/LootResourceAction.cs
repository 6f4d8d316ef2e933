/*
 * Offers a loot resource, held in the LootItem field, as a player action with no target and a
 * weight of one. Use ignores its parameters and calls the callback with fixed arguments, zero and
 * an empty string, so nothing from the player's input reaches the callback.
 */
using System;
using System.Collections.Generic;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using UntamedTactics.Domain;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;

namespace UntamedTactics.PlayerActions
{
    public class LootResourceAction : PlayerAction
    {
        private readonly Action<int, string> callback;
        public ModVar<LootItem> LootItem = new ModVar<LootItem>(null, "LootItem");

        public LootResourceAction(Player player, LootItem resource, Action<int, string> callback = null) : base(
            "LootResource", player)
        {
            LootItem.Value = resource;
            this.callback = callback;
        }

        public override double Weight(params object[] parameters)
        {
            return 1;
        }

        public override IEnumerator<IFlowResponse> Use(params object[] parameters)
        {
            callback.Invoke(0, "");
            yield break;
        }

        public override bool RequiresTarget => false;
    }
}
