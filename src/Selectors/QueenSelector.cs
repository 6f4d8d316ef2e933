/*
 * Picks tiles along straight lines from the origin through each neighbour, up to effectRange, and
 * adds the origin itself when includeSelf is set. A range of zero or less returns only the origin.
 */
using System.Collections.Generic;
using UntamedTactics.Domain;

namespace UntamedTactics.Selectors
{
    public class QueenSelector : ISelector
    {
        public List<Tile> Select(Tile origin, Tile target, int effectRange, int castRange, bool includeSelf = true, Minion minion = null)
        {
            if (effectRange <= 0)
            {
                return new List<Tile>() { origin };
            }

            var targets = new List<Tile>();
            if (includeSelf) targets.Add(origin);

            origin.AllNeighbours.ForEach(t => {
                targets.AddRange(new LineSelector().Select(origin, t as Tile, effectRange, effectRange, false, minion));
            });

            return targets;
        }
    }
}
