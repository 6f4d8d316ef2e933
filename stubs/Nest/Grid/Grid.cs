// Stand-in for the Nest engine the battle core runs on (the real engine can't be had here).
using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;

namespace Nest.Components.Grid;

public struct Coordinates
{
    public int X;
    public int Y;
    public Coordinates(int x, int y) => (X, Y) = (x, y);
    public int GetHamiltonianDistance(Coordinates other) => Math.Abs(X - other.X) + Math.Abs(Y - other.Y);
    public override string ToString() => $"({X}, {Y})";
}

// One cell of a grid. Left is x-1, Right x+1, Bottom y-1, Top y+1; null at the edge.
public class Tile : NestObject
{
    public Tile(Grid grid, Coordinates coordinates) : base(grid?.Context, "Tile")
    {
        Grid = grid;
        Coordinates = new ModVar<Coordinates>(coordinates, "coordinates");
    }

    public ModVar<Coordinates> Coordinates { get; }
    public Grid Grid { get; }

    public Tile Left => At(-1, 0);
    public Tile Right => At(1, 0);
    public Tile Bottom => At(0, -1);
    public Tile Top => At(0, 1);

    public List<Tile> AllNeighbours
    {
        get
        {
            var list = new List<Tile>();
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if ((dx != 0 || dy != 0) && At(dx, dy) is Tile t) list.Add(t);
            return list;
        }
    }

    public virtual double PathfinderValue => 1;
    private Tile At(int dx, int dy) => Grid?.GetTileAt(Coordinates.Value.X + dx, Coordinates.Value.Y + dy);
}

public class Grid
{
    private readonly Dictionary<(int, int), Tile> byPosition = new Dictionary<(int, int), Tile>();
    public Grid(Context context) => Context = context;

    internal Context Context { get; }

    public List<Tile> Tiles { get; } = new List<Tile>();

    // Creates the tiles at x 0..width-1, y 0..length-1, places them and registers them.
    public void ConstructGrid(int width, int length, Func<Tile> create)
    {
        for (int y = 0; y < length; y++)
            for (int x = 0; x < width; x++)
            {
                var tile = create();
                tile.Coordinates.Value = new Coordinates(x, y);
                Tiles.Add(tile);
                byPosition[(x, y)] = tile;
                Context?.RegisterNestObject(tile);
            }
    }

    public bool HasTileAt(int x, int y) => byPosition.ContainsKey((x, y));
    public Tile GetTileAt(int x, int y) => byPosition.TryGetValue((x, y), out var t) ? t : null;

    public List<Tile> GetTilesAroundByDistance(Tile center, int r, bool includeCenter) =>
        Around(center, includeCenter, (dx, dy) => dx * dx + dy * dy <= r * r);

    public List<Tile> GetTilesAroundBySearch(Tile center, int r, bool includeCenter, bool p4 = false) =>
        Around(center, includeCenter, (dx, dy) => Math.Abs(dx) <= r && Math.Abs(dy) <= r);

    private List<Tile> Around(Tile center, bool includeCenter, Func<int, int, bool> inside)
    {
        if (center == null) return new List<Tile>();
        var c = center.Coordinates.Value;
        return Tiles.Where(t =>
        {
            int dx = t.Coordinates.Value.X - c.X, dy = t.Coordinates.Value.Y - c.Y;
            return (dx != 0 || dy != 0 || includeCenter) && inside(dx, dy);
        }).ToList();
    }
}
