/*
 * Counts advantage strikes toward a goal of 4 once Enable subscribes to opportunity-attack events.
 * The attacker's id is looked up in Context.NestObjects, and only attackers owned by this
 * objective's player add one. The defender id is ignored.
 */
using Nest.Core.Domain;
using Nest.Core.Logging;
using System.Linq;
using UntamedTactics.Domain;

namespace UntamedTactics.BonusObjectives
{
    public class BonusObjectiveOpportunityAttacks : BonusObjective
    {
        public override string Name => "Opportunist";

        public override string Description => "Do at least 4 advantage strikes";

        public override int ProgressGoal => 4;

        public BonusObjectiveOpportunityAttacks(Context context, Player mainPlayer) : base(context, mainPlayer)
        {
        }

        public override void Enable()
        {
            Context.EventHandler.Subscribe<Unit.OnUnitOpportunityAttack>(OnUnitOpportunityAttack);
        }

        private void OnUnitOpportunityAttack(int attacker, int defender)
        {
            var nestObject = Context.NestObjects.FirstOrDefault(n => n.Id == attacker);

            // An attacker id with no matching object gives null, which fails the comparison, so
            // nothing is added.
            if (nestObject?.Owner.Player.Id == Player.Id)
            {
                UpdateProgress(Progress + 1);
            }

            Logger.Log($@"[BonusObjective] Updating objective {Progress}");
        }
    }
}
