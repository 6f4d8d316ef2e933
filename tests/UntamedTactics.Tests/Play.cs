using System;
using System.Linq;
using Nest.Core.Domain;
using Nest.Core.Flows;
using Nest.Core.Logging;
using Nest.Core.Util;
using UntamedTactics.Example;
using UntamedTactics.PlayerActions;
using Xunit;

// The battle core keeps static state (RNG, the flow's instance, the grid), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UntamedTactics.Tests
{
    /// <summary>
    /// Runs a battle of the data file through MainGameFlow, set up as the start sets it up. Each
    /// prompt goes to the script; where it answers null, the prompt gets the start's answer at the
    /// end of input (EndTurn where offered, else the first action).
    /// </summary>
    public static class Play
    {
        public delegate (PlayerAction, object[])? Script(Battle battle, WaitForPlayerResponse prompt);

        public static Battle Battle(string encounter, Script script = null, int difficulty = 1, int seed = 7)
        {
            Logger.Enabled = false;
            RNG.Seed(seed);
            var battle = Example.Battle.Create(encounter, difficulty);
            FlowRunner.Run(battle.Flow, battle.Context, prompt => script?.Invoke(battle, prompt) ?? Default(prompt));
            return battle;
        }

        public static (PlayerAction, object[]) Default(WaitForPlayerResponse prompt)
        {
            return (prompt.Actions.FirstOrDefault(a => a is EndTurnAction) ?? prompt.Actions[0], new object[0]);
        }

        /// <summary>
        /// The offered cast of the named ability, or null.
        /// </summary>
        public static ActivateUnitAbility Cast(WaitForPlayerResponse prompt, string ability)
        {
            return prompt.Actions.OfType<ActivateUnitAbility>().FirstOrDefault(a => a.ability.StaticId == ability);
        }
    }
}
