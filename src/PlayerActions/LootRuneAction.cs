/*
 * Offers a rune as loot. Use tells the callback which hero takes the rune and which rune, if any,
 * that hero removes. Weight is always one and no target is required.
 */
using System;
using System.Collections.Generic;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using UntamedTactics.Domain;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;

namespace UntamedTactics.PlayerActions
{
    public class LootRuneAction : PlayerAction
    {
        private readonly Action<int, int> callback;
        public ModVar<Rune> Rune = new ModVar<Rune>(null, "Rune");

        public LootRuneAction(Player player, Rune rune, Action<int, int> callback = null) : base("LootRune", player)
        {
            Rune.Value = rune;
            this.callback = callback;
        }

        public override double Weight(params object[] parameters)
        {
            return 1;
        }

        public override IEnumerator<IFlowResponse> Use(params object[] parameters)
        {
            var id = parameters[0] as Hero != null ? (parameters[0] as Hero).Id : int.Parse(parameters[0].ToString());
            //Parameters recevived will be heroId and rune decided to remove if necessary
            int removedRune = parameters.Length > 1 ? int.Parse(parameters[1].ToString()) : -1;
            callback.Invoke(id, removedRune);
            yield break;
        }

        public override bool RequiresTarget => false;
    }
}
