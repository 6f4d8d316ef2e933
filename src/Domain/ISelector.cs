/*
 * Internal contract that returns effect tiles from origin, target and ranges; includeSelf defaults
 * to true.
 */
using System.Collections.Generic;
using UntamedTactics.Domain;

namespace UntamedTactics.Domain
{
    interface ISelector
    {
        List<Tile> Select(Tile origin, Tile target, int effectRange, int castRange, bool includeSelf = true, Minion minion = null);
    }
}
