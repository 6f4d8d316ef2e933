/*
 * Base for a tracked bonus goal: constructing one raises OnBonusObjectiveSet with the subclass's
 * name, description and goal, then calls the subclass's Enable. Later, UpdateProgress stores the
 * new count and raises progress and completion events through the shared Context.
 */
using Nest.Core.Domain;
using Nest.Core.Logging;
using Nest.Core.Util;
using System;

namespace UntamedTactics.Domain
{
    public abstract class BonusObjective
    {
        public delegate void OnBonusObjectiveAwarded();
        public delegate void OnBonusObjectiveSet(string name, string description, int goal);
        public delegate void OnBonusObjectiveProgressUpdate(int progress);
        public delegate void OnBonusObjectiveComplete();


        protected Context Context { get; }
        protected Player Player { get; }
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract int ProgressGoal { get; }
        public int Progress { get; private set; }
        public bool IsComplete { get => Progress >= ProgressGoal; }

        public int Id { get; }


        public BonusObjective(Context context, Player mainPlayer)
        {
            Context = context;
            Player = mainPlayer;
            this.Id = RNG.NextId;


            // Name, Description and ProgressGoal are abstract, so these reads reach the subclass
            // overrides before the subclass constructor body has run.
            Context.Trigger<OnBonusObjectiveSet>(null, Name, Description, ProgressGoal);

            Enable();

            Logger.Log($"[BonusObjective] Enabled ({Name},{Description},{ProgressGoal}", LogLevel.Debug);
        }

        public void UpdateProgress(int progress)
        {
            Logger.Log($"[BonusObjective] Updating progress from {Progress}  to {progress}", LogLevel.Debug);

            // Progress is replaced, not added to. With goal 3, UpdateProgress(3) raises the
            // progress event and then completion, and any later call at or above 3 raises
            // completion again.
            this.Progress = progress;

            Context.Trigger<OnBonusObjectiveProgressUpdate>(null, Progress);

            if (Progress >= ProgressGoal)
            {
                Context.Trigger<OnBonusObjectiveComplete>(null);
            }
        }

        public abstract void Enable();
    }
}
