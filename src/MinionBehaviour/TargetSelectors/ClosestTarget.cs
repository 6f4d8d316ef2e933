/*
 * Chooses the AI's primary target: the owner's enemy unit that is alive and has the smallest
 * vector distance from the owner's tile. It returns null when no enemy unit is alive.
 */
using UntamedTactics.Domain;
using Nest.Core.Domain.Data.Attributes;
using Nest.Core.Domain.Data.Selectors;
using System.Linq;
using Nest.Components.Grid;
using Nest.Core.Domain.Data;

namespace UntamedTactics.MinionBehaviour.TargetSelectors
{
    public class ClosestTarget : ITargetSelector
    {
        private readonly Unit owner;

        public ClosestTarget(Unit owner)
        {
            this.owner = owner;
        }

        public Unit GetPrimaryTarget()
        {
            var closerTarget = owner
                .EnemyPlayer
                .Units
                .Where(h => h.IsAlive)
                .OrderBy(h => Pathfinder.GetVectorDistance(owner.Tile, h.Tile));

            return closerTarget.FirstOrDefault();
        }
    }
}
