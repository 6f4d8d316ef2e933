/*
 * Counts dodges toward a goal of 3 once Enable subscribes to dodge events. The dodging id is
 * looked up in Context.NestObjects, and only an object owned by this objective's player adds one
 * to progress. Every event is logged.
 */
using Nest.Core.Domain;
using Nest.Core.Logging;
using System.Linq;
using UntamedTactics.Domain;

namespace UntamedTactics.BonusObjectives
{
    public class BonusObjectiveDodge : BonusObjective
    {
        public override string Name => "Dodge";

        public override string Description => "Dodge 3 times with any character";

        public override int ProgressGoal => 3;

        public BonusObjectiveDodge(Context context, Player mainPlayer) : base(context, mainPlayer)
        {
        }

        public override void Enable()
        {
            Context.EventHandler.Subscribe<Unit.OnUnitDodged>(OnDodge);
        }

        private void OnDodge(int unit)
        {
            var nestObject = Context.NestObjects.FirstOrDefault(n => n.Id == unit);

            // If no object has that id, the left side is null, the comparison is false, and
            // progress is unchanged.
            if (nestObject?.Owner.Player.Id == Player.Id)
            {
                UpdateProgress(Progress + 1);
            }

            Logger.Log($@"[BonusObjective] Updating objective {Progress}");
        }
    }
}
