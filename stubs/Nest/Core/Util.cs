// Stand-in for the Nest engine the battle core runs on (the real engine can't be had here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nest.Core.Util;

public static class RNG
{
    private static int lastId;
    private static Random random = new Random();
    public static int NextId => ++lastId;
    public static void Seed(int seed) => random = new Random(seed);

    // A number from min up to, but not including, maxExclusive; min when the range is empty.
    public static int Range(int min, int maxExclusive) => maxExclusive <= min ? min : random.Next(min, maxExclusive);
}

public static class Mathf
{
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
}

public static class RandomExtensions
{
    public static IEnumerable<T> Randomize<T>(this IEnumerable<T> source)
    {
        var list = source.ToList();
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = RNG.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
        return list;
    }
}
