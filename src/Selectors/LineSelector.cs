/*
 * Traces a straight line from the origin in the direction of the target, taking one step per unit
 * of effectRange, and returns the visited tiles minus Hidden ones. Without piercing, the line
 * stops at the first blocked tile but still includes it. When a minion is given, blocking comes
 * from that minion's post-movement tile state; otherwise it comes from the tile having no free
 * spot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UntamedTactics.Domain;

namespace UntamedTactics.Selectors
{
    /**
     * This class is used to select a line of tiles in the grid.
     */
    public class LineSelector : ISelector
    {
        /// <summary>
        /// When true, blocked tiles do not stop the line, so it runs the full effectRange or until
        /// the grid edge.
        /// </summary>
        public bool HasPiercing = false;

        public List<Tile> Select(Tile origin, Tile target, int effectRange, int castRange, bool includeSelf = true,
            Minion minion = null)
        {
            var direction = Util.CalculateDirection(origin, target);
            var tiles = new List<Tile>();
            if (includeSelf)
            {
                tiles.Add(origin);
            }

            Tile lastTile = origin;
            // Example: effectRange 3 to the Right along an empty row with includeSelf gives the
            // origin and the three tiles to its right, four tiles in all.
            for (int i = 0; i < effectRange; i++)
            {
                // Diagonal steps move vertically and then horizontally, and the null-conditional
                // yields null when either step leaves the grid.
                var nextTile = direction switch
                {
                    Direction.Left => lastTile.Left as Tile,
                    Direction.Right => lastTile.Right as Tile,
                    Direction.Top => lastTile.Top as Tile,
                    Direction.Bottom => lastTile.Bottom as Tile,
                    Direction.BottomRight => lastTile.Bottom?.Right as Tile,
                    Direction.BottomLeft => lastTile.Bottom?.Left as Tile,
                    Direction.TopLeft => lastTile.Top?.Left as Tile,
                    Direction.TopRight => lastTile.Top?.Right as Tile,
                    _ => throw new ArgumentOutOfRangeException()
                };
                // A null next tile means the line has reached the grid edge in that direction.
                if (nextTile == null)
                {
                    break;
                }
                lastTile = nextTile;
                tiles.Add(lastTile);
                if (minion != null)
                {
                    // The tile's id is looked up in the minion's TileStateAfterMovement, so
                    // blocking follows that projected state rather than the tile's current
                    // occupancy; the blocking tile has already been added.
                    if (!HasPiercing && minion.TileStateAfterMovement.Contains(lastTile.Id))
                    {
                        break;
                    }
                }
                else
                {
                    if (!HasPiercing && !lastTile.HasFreeSpot)
                    {
                        break;
                    }
                }
            }

            return tiles.Except(tiles.Where(t => t.Type == Tile.TileType.Hidden.ToString())).ToList();
        }
    }
}
