/*
 * A player action with no target that ends a turn by running the optional callback given at
 * construction. Its weight is always zero and it yields no flow responses.
 */
using System;
using System.Collections.Generic;
using Nest.Core.Domain;
using UntamedTactics.Domain;

namespace UntamedTactics.PlayerActions
{
    public class EndTurnAction : PlayerAction
    {
        private Action callback;
        public EndTurnAction(Player player, Action callback = null) : base("EndTurn", player)
        {
            this.callback = callback;
        }

        public override IEnumerator<IFlowResponse> Use(params object[] parameters)
        {
            callback?.Invoke();
            yield break;
        }

        public override bool RequiresTarget => false;

        public override double Weight(params object[] parameters)
        {
            return 0;
        }
    }
}
