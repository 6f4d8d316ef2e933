/*
 * Represents selling one loot item, held in the Item field as the action's data. Use ignores its
 * parameters, runs the optional callback and yields nothing. Weight is always one and no target is
 * needed.
 */
using System;
using System.Collections.Generic;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using UntamedTactics.Domain;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;

namespace UntamedTactics.PlayerActions
{
    public class SellLootAction : PlayerAction
    {
        private readonly Action callback;
        public ModVar<LootItem> Item = new ModVar<LootItem>(null, "Item");

        public SellLootAction(Player player, LootItem item, Action callback = null) : base("SellLoot", player)
        {
            Item.Value = item;
            this.callback = callback;
        }

        public override double Weight(params object[] parameters)
        {
            return 1;
        }

        public override IEnumerator<IFlowResponse> Use(params object[] parameters)
        {
            callback?.Invoke();
            yield break;
        }

        public override bool RequiresTarget => false;
    }
}
