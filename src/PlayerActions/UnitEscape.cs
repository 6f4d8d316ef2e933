/*
 * Lets a unit escape, with the unit's current tile as its single target. Use calls Escape on the
 * unit whatever the parameters are. Its fixed weight of 10000 is far above the zero or one
 * returned by the other fixed-weight actions here.
 */
using System.Collections.Generic;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using UntamedTactics.Domain;

namespace UntamedTactics.PlayerActions
{
    public class UnitEscape : PlayerAction
    {
        Unit unit;
        public UnitEscape(Unit unit) : base("UnitEscape", unit.Owner.Player, new List<NestObject>() { unit.Tile })
        {
            this.unit = unit;
        }
        
        public override double Weight(params object[] parameters)
        {
            return 10000;
        }

        public override IEnumerator<IFlowResponse> Use(params object[] parameters)
        {
            unit.Escape();
            yield break;
        }

        public override bool RequiresTarget => true;
    }
}
