/*
 * Converts between grid tiles and eight directions: one method classifies the offset between two
 * tiles, the other steps one tile in a given direction.
 */
using System;
using Nest.Components.Grid;

namespace UntamedTactics.Domain {
  public static class Util {
    /// <summary>
    /// Deltas are from minus to, so a positive Y delta means Bottom. From (3,5) to (1,3) the deltas
    /// are (2,2), which is diagonal, giving BottomLeft.
    /// </summary>
    public static Direction CalculateDirection(Tile from, Tile to) {
      int deltaX = from.Coordinates.Value.X - to.Coordinates.Value.X;
      int deltaY = from.Coordinates.Value.Y - to.Coordinates.Value.Y;
      // Equal magnitudes count as diagonal, so the same tile twice gives (0,0) and TopRight.
      bool isDiagonal = Math.Abs(deltaX) == Math.Abs(deltaY);
  
      if (isDiagonal) {
        if (deltaY > 0) {
          return deltaX > 0 ? Direction.BottomLeft : Direction.BottomRight;
        }
        else {
          return deltaX > 0 ? Direction.TopLeft : Direction.TopRight;
        }
      }
      else if (Math.Abs(deltaY) > Math.Abs(deltaX)) {
        return deltaY > 0 ? Direction.Bottom : Direction.Top;
      }
      else {
        return deltaX > 0 ? Direction.Left : Direction.Right;
      }
    }

    public static Tile GetNextTileByDirection(this Tile tile, Direction direction) {
      switch (direction) {
        case Direction.Left:
          return tile.Left as Tile;
        case Direction.Right:
          return tile.Right as Tile;
        case Direction.Top:
          return tile.Top as Tile;
        case Direction.Bottom:
          return tile.Bottom as Tile;
        // Diagonals step vertically first; a missing middle neighbour yields null.
        case Direction.TopLeft:
          return tile.Top?.Left as Tile;
        case Direction.TopRight:
          return tile.Top?.Right as Tile;
        case Direction.BottomLeft:
          return tile.Bottom?.Left as Tile;
        case Direction.BottomRight:
          return tile.Bottom?.Right as Tile;
        default:
          throw new ArgumentOutOfRangeException(nameof(direction), direction, null);
      }
    }
  }
}
