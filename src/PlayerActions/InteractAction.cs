/*
 * Lets a unit interact with one of a given set of interactables, which are offered as targets
 * through each interactable's placeable. Use resolves the chosen id, calls Interact with the
 * owning unit, then passes the interactable to the optional callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using UntamedTactics.Domain;

namespace UntamedTactics.PlayerActions
{
    public class InteractAction : PlayerAction
    {
        private readonly Action<IInteractable> callback;
        private readonly Unit unitOwner;

        /// <summary>
        /// Targets are the Placeable objects, and Use casts the matched target to IInteractable, so
        /// each placeable must itself implement that interface for Interact to be reached.
        /// </summary>
        public InteractAction(Unit unit, Player player, List<IInteractable> interactables, Action<IInteractable> callback = null) : base("Interact", player, interactables.Select(e => e.Placeable).Cast<NestObject>().ToList())
        {
            this.callback = callback;
            this.unitOwner = unit;
        }

        public override double Weight(params object[] parameters)
        {
            return 1;
        }

        public override IEnumerator<IFlowResponse> Use(params object[] parameters)
        {
            var id = parameters[0] as Tile != null ? (parameters[0] as Tile).Id : int.Parse(parameters[0].ToString());
            // First throws when the id matches no target.
            var target = AvailableTargets.First(t => t.Id == id) as IInteractable;
            target.Interact(unitOwner);
            callback?.Invoke(target);
            yield break;
        }

        public override bool RequiresTarget => true;
    }
}
