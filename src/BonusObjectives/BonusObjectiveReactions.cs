/*
 * Counts distinct heroes of this objective's player that react, toward a goal of 3. Enable
 * subscribes to react events. Each reacting id is looked up, and it adds one only if it is that
 * player's Hero and is not yet in HeroesReacted, where it is then recorded.
 */
using Nest.Core.Domain;
using Nest.Core.Logging;
using System.Collections.Generic;
using System.Linq;
using UntamedTactics.Domain;

namespace UntamedTactics.BonusObjectives
{
    public class BonusObjectiveReactions : BonusObjective
    {
        public override string Name => "Reactive";

        public override string Description => "Win the battle having all 3 of your heroes react";

        public override int ProgressGoal => 3;

        private List<int> HeroesReacted = new List<int>();

        public BonusObjectiveReactions(Context context, Player mainPlayer) : base(context, mainPlayer)
        {
        }

        public override void Enable()
        {
            Context.EventHandler.Subscribe<Unit.OnUnitReact>(OnUnitReact);
        }

        private void OnUnitReact(int unit)
        {
            var nestObject = Context.NestObjects.FirstOrDefault(n => n.Id == unit);

            // The Contains check makes each hero count once. Three reactions by the same hero
            // leave progress at 1, not 3.
            if (nestObject is Hero hero && hero.Owner.Player.Id == Player.Id
                && !HeroesReacted.Contains(hero.Id))
            {
                UpdateProgress(Progress + 1);
                HeroesReacted.Add(hero.Id);
            }

            Logger.Log($@"[BonusObjective] Updating objective {Progress}");
        }
    }
}
