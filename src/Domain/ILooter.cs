/*
 * Contract for something that loots a list of pickups for a player.
 */
using System.Collections.Generic;

namespace UntamedTactics.Domain
{
    public interface ILooter
    {
        Player PlayerLooter { get; }

        void Loot(List<Pickup> pickups);
    }
}
