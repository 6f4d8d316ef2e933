/*
 * Tracks the "less than 15 abilities" objective as a countdown. Enable sets progress to 15 and
 * subscribes to ability-use events. After that, each ability used by a Hero whose owner is this
 * objective's player lowers progress by one and records that hero's id.
 */
using Nest.Core.Domain;
using Nest.Core.Logging;
using System.Collections.Generic;
using UntamedTactics.Domain;

namespace UntamedTactics.BonusObjectives
{
    public class BonusObjectiveAbilityUses : BonusObjective
    {
        public override string Name => "Reactive";

        public override string Description => "Win the battle using less than 15 abilities";

        public override int ProgressGoal => 1;

        private List<int> HeroesUsedAbility = new List<int>();

        public BonusObjectiveAbilityUses(Context context, Player mainPlayer) : base(context, mainPlayer)
        {
        }

        public override void Enable()
        {
            // Progress starts at 15 only once Enable runs, and uses before then are not counted.
            // For example, after 3 counted uses progress is 12.
            UpdateProgress(15);
            Context.EventHandler.Subscribe<Unit.OnUnitUseAbility>(OnUnitUseAbility);
        }

        private void OnUnitUseAbility(Unit unit, Ability ability, int targetTile, int sourceTile, List<int> effectedTiles)
        {
            if (unit is Hero hero && hero.Owner.Player.Id == Player.Id)
            {
                UpdateProgress(Progress - 1);
                HeroesUsedAbility.Add(hero.Id);
            }

            Logger.Log($@"[BonusObjective] Updating objective {Progress}");
        }
    }
}
