/*
 * Eight grid directions: four sides, then four diagonals, numbered from 0.
 */
namespace UntamedTactics.Domain
{
    public enum Direction
    {
        Left,
        Right,
        Top,
        Bottom,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
}
