/*
 * Lets a player parley with one of a set of enemy minions, offered as targets through the tiles
 * they stand on. Use finds the chosen tile, counts the use on the player and advances the parley
 * achievement. It then hands the first placeable on that tile, a string and an int from the
 * parameters to the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using UntamedTactics.Domain;
using UntamedTactics.Overworld.Domain.Other.Achievement;

namespace UntamedTactics.PlayerActions
{
    public class ParleyAction : PlayerAction
    {
        private Action<Minion, string, int> callback;

        public ParleyAction(Player player, List<Minion> enemies, Action<Minion, string, int> callback = null) : base("Parley", player, enemies.Select(e => e.Tile).Cast<NestObject>().ToList()){
            this.callback = callback;
        }

        public override double Weight(params object[] parameters)
        {
            return 1;
        }

        public override IEnumerator<IFlowResponse> Use(params object[] parameters)
        {
            // A Minion parameter contributes its own Id, which is then looked up among the tile
            // targets.
            var id = parameters[0] as Minion != null ? (parameters[0] as Minion).Id : int.Parse(parameters[0].ToString());
            Tile target = AvailableTargets.First(t => t.Id == id) as Tile;
            (Player as Player).ParleyUses++;
            (Player as Player)?.OverworldApi?.AchievementsController?.ProgressAchievement(AchievementType.ParleyUse, 1);
            // Parameters must hold at least three entries, and the third must be a boxed int,
            // because the cast is an unboxing conversion that throws on other types such as long
            // or string.
            callback.Invoke(target.Placeables.First() as Minion, parameters[1].ToString(), (int)parameters[2]);
            yield break;
        }

        public override bool RequiresTarget => true;
    }
}
