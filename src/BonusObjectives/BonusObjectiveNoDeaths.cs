/*
 * Declares the "no hero deaths" objective with a goal of 1. Its Enable subscribes to nothing, so
 * this class never changes its own progress.
 */
using Nest.Core.Domain;
using UntamedTactics.Domain;

namespace UntamedTactics.BonusObjectives
{
    public class BonusObjectiveNoDeaths : BonusObjective
    {
        public override string Name => "Persistent";

        public override string Description => "Win without any of your Heroes dying";

        public override int ProgressGoal => 1;

        public BonusObjectiveNoDeaths(Context context, Player mainPlayer) : base(context, mainPlayer)
        {
        }

        public override void Enable()
        {

        }
    }
}
