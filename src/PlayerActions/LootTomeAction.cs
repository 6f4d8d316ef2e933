/*
 * Offers a tome as loot. Use resolves the receiving hero's id from a Hero or a parsable value and
 * passes it to the callback with a second argument fixed at zero. Weight is always one and no
 * target tile is needed.
 */
using System;
using System.Collections.Generic;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using UntamedTactics.Domain;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;

namespace UntamedTactics.PlayerActions
{
    public class LootTomeAction : PlayerAction
    {
        private readonly Action<int, int> callback;
        public ModVar<Tome> Tome = new ModVar<Tome>(null, "Tome");

        public LootTomeAction(Player player, Tome tome, Action<int, int> callback = null) : base(
            "LootTome", player)
        {
            Tome.Value = tome;
            this.callback = callback;
        }

        public override double Weight(params object[] parameters)
        {
            return 1;
        }

        public override IEnumerator<IFlowResponse> Use(params object[] parameters)
        {
            var id = parameters[0] as Hero != null ? (parameters[0] as Hero).Id : int.Parse(parameters[0].ToString());
            // Unlike the item and rune actions, no removal choice is read from the parameters.
            callback.Invoke(id, 0);
            yield break;
        }

        public override bool RequiresTarget => false;
    }
}
