/*
 * Returns the tiles found by the grid's search around the target within effectRange, honouring
 * includeSelf, then removes those of Hidden type. The origin only supplies the grid.
 */
using System.Collections.Generic;
using System.Linq;
using UntamedTactics.Domain;

namespace UntamedTactics.Selectors
{
    public class SquareSelector : ISelector
    {
        public List<Tile> Select(Tile origin, Tile target, int effectRange, int castRange, bool includeSelf = true, Minion minion = null)
        {
            var tiles = origin.Grid.GetTilesAroundBySearch(target, effectRange, includeSelf, true).Select(t => t as Tile).ToList();
            return tiles.Except(tiles.Where(t => t.Type == Tile.TileType.Hidden.ToString())).ToList();
        }
    }
}
