/*
 * Picks the tiles within a radius around the target and drops any whose type is Hidden.
 */
using System.Collections.Generic;
using System.Linq;
using UntamedTactics.Domain;

namespace UntamedTactics.Selectors
{
    public class CircleSelector : ISelector
    {
        public List<Tile> Select(Tile origin, Tile target, int effectRange, int castRange, bool includeSelf = true, Minion minion = null)
        {
            List<Tile> tiles;
            // With no effect radius and a cast range of at most one, the result is the origin's
            // visible neighbours, plus the origin itself when includeSelf is set, rather than
            // tiles around the target.
            if (effectRange == 0 && castRange <= 1)
            {
                var originTiles = origin.AllNeighbours.Cast<Tile>().Where(t => t.Type != Tile.TileType.Hidden.ToString()).ToList();
                if(includeSelf)
                    originTiles.Add(origin);
                return originTiles;
            }

            // includeSelf is passed on to the grid's distance search.
            tiles = origin.Grid.GetTilesAroundByDistance(target,  effectRange, includeSelf).Select(t => t as Tile).ToList();

            return tiles.Except(tiles.Where(t => t.Type == Tile.TileType.Hidden.ToString())).ToList();
        }
    }
}
