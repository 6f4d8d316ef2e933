/*
 * Abstract base for non-blocking tile placeables that a looter collects through Loot, identified
 * by PickupId.
 */
using Nest.Core.Domain.Data;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;

namespace UntamedTactics.Domain
{
    public abstract class Pickup : Placeable
    {
        public abstract void Loot(ILooter looter);
        public ModVar<string> PickupId =
        new ModVar<string>("none", "PickupId");
        
        public Pickup(string pickupId) : base("Pickup", null, null)
        {
            PickupId.Value = pickupId;
        }
        
        public override bool BlocksTile => false;
    }
}
