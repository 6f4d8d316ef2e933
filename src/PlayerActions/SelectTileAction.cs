/*
 * Presents a fixed list of tiles from which the player picks one. Use matches the chosen tile or
 * parsed id against that list and passes the tile to the required callback. Its weight is always
 * zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using UntamedTactics.Domain;

namespace UntamedTactics.PlayerActions
{
    public class SelectTileAction : PlayerAction
    {
        private Action<Tile> callback;
        public SelectTileAction(List<Tile> tiles, Action<Tile> callback, Player player) : base("SelectTile", player, tiles.Cast<NestObject>().ToList())
        {
            this.callback = callback;
        }

        public override double Weight(params object[] parameters)
        {
            return 0;
        }

        public override IEnumerator<IFlowResponse> Use(params object[] parameters)
        {
            var id = parameters[0] as Tile != null ? (parameters[0] as Tile).Id : int.Parse(parameters[0].ToString());
            // First throws when the id is not in the offered list.
            Tile target = AvailableTargets.First(t => t.Id == id) as Tile;
            callback.Invoke(target);
            yield break;
        }

        public override bool RequiresTarget => true;
    }
}
