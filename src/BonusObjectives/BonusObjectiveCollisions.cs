using Nest.Core.Domain;
using Nest.Core.Logging;
using System.Linq;
using UntamedTactics.Domain;

namespace UntamedTactics.BonusObjectives
{
    /// <summary>
    /// Counts collisions of any object not owned by the main player, one step per event.
    /// </summary>
    public class BonusObjectiveCollisions : BonusObjective
    {
        public override string Name => "Push Push";

        public override string Description => "Push an enemy into an obstacle or another enemy at least 3 times";

        public override int ProgressGoal => 3;

        public BonusObjectiveCollisions(Context context, Player mainPlayer) : base(context, mainPlayer)
        {
        }

        public override void Enable()
        {
            Context.EventHandler.Subscribe<Placeable.OnEntityCollided>(OnEntityCollided);
        }

        private void OnEntityCollided(int unit)
        {
            var nestObject = Context.NestObjects.FirstOrDefault(n => n.Id == unit);

            Logger.Log($"[BonusObjective] Unit found {unit}");
            // A null lookup or an ownerless piece (an obstacle) makes the left side null, which
            // differs from the player's id, so it still adds progress.
            if (nestObject?.Owner?.Player.Id != Player.Id)
            {
                UpdateProgress(Progress + 1);
            }

            Logger.Log($@"[BonusObjective] Updating objective {Progress}");
        }
    }
}
