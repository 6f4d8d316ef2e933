// Stand-in for the Nest engine the battle core runs on (the real engine can't be had here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nest.Components.Grid;

// Paths go over straight neighbours, list start and end, and check every entered tile (not the
// start); among the shortest, the highest PathfinderValue total wins. No cache is kept.
public static class Pathfinder
{
    public static void ClearPathCache() { }

    // The shortest path of at most `limit` steps (0 or less: no limit), or null.
    public static List<Tile> GetPath(Tile from, Tile to, int limit, Func<Tile, Tile, bool> canWalk,
        object p5 = null, bool p6 = false, int p7 = 10, bool p8 = false)
    {
        if (from == null || to == null) return null;
        var prev = Search(from, limit, canWalk, out _);
        return prev.ContainsKey(to) ? PathTo(to, prev) : null;
    }

    // The path toward the reachable tile nearest `to` (Manhattan, then fewer steps), start
    // included, cut to at most maxSteps tiles (callers pass Move + 1).
    public static List<T> ApproachTile<T>(T from, T to, int limit, Func<Tile, Tile, bool> canWalk,
        object p5, bool p6, int maxSteps) where T : Tile
    {
        if (from == null || to == null) return new List<T>();
        var prev = Search(from, limit, canWalk, out var steps);
        var best = prev.Keys.OrderBy(t => t.Coordinates.Value.GetHamiltonianDistance(to.Coordinates.Value))
            .ThenBy(t => steps[t]).First();
        return PathTo(best, prev).Take(maxSteps).Cast<T>().ToList();
    }

    public static List<Tile> FindReachableTiles(Tile start, int range, Func<Tile, bool> canEnter)
    {
        if (start == null || range <= 0) return new List<Tile>();
        return Search(start, range, (a, b) => canEnter == null || canEnter(b), out _).Keys.Where(t => t != start).ToList();
    }

    public static int GetHamiltonianDistance(Coordinates a, Coordinates b) => a.GetHamiltonianDistance(b);

    public static double GetVectorDistance(Tile a, Tile b)
    {
        double dx = a.Coordinates.Value.X - b.Coordinates.Value.X, dy = a.Coordinates.Value.Y - b.Coordinates.Value.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static Dictionary<Tile, Tile> Search(Tile start, int limit, Func<Tile, Tile, bool> canWalk,
        out Dictionary<Tile, int> steps)
    {
        var prev = new Dictionary<Tile, Tile> { [start] = null };
        var value = new Dictionary<Tile, double> { [start] = 0 };
        steps = new Dictionary<Tile, int> { [start] = 0 };
        var queue = new Queue<Tile>(new[] { start });
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            int next = steps[cur] + 1;
            if (limit > 0 && next > limit) continue;
            foreach (var n in new[] { cur.Left, cur.Right, cur.Bottom, cur.Top })
            {
                if (n == null || (canWalk != null && !canWalk(cur, n))) continue;
                double v = value[cur] + n.PathfinderValue;
                bool seen = prev.ContainsKey(n);
                if (seen && (steps[n] != next || v <= value[n])) continue;
                prev[n] = cur;
                value[n] = v;
                steps[n] = next;
                if (!seen) queue.Enqueue(n);
            }
        }
        return prev;
    }

    private static List<Tile> PathTo(Tile end, Dictionary<Tile, Tile> prev)
    {
        var path = new List<Tile>();
        for (var t = end; t != null; t = prev[t]) path.Insert(0, t);
        return path;
    }
}
