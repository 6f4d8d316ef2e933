/*
 * Runs one AI minion's turn as a coroutine. It collects the tiles the unit can reach, scores every
 * combination of reachable tile, ability and castable tile, and then either moves and casts the
 * top plan or falls back to a heuristic move toward the target chosen by the injected selector.
 * The coroutine yields null between phases. Every path ends by triggering OnUnitTurnEnd, except
 * when the unit dies while casting. OnPlay resets the shared fields hasMoved, isCasting,
 * startingTile and moveTiles, which the movement helpers and CacheStartingTileStatus then read, so
 * those helpers rely on OnPlay having run first.
 */
using Nest.Components.Grid;
using Nest.Core.Domain;
using Nest.Core.Domain.Data.Selectors;
using Nest.Core.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using UntamedTactics.Domain;
using Tile = UntamedTactics.Domain.Tile;

namespace UntamedTactics.MinionBehaviour
{
    public class GeneralAIBehaviour : IMinionBehaviour
    {
        private readonly ITargetSelector targetSelector;
        /// <summary>
        /// Set only by MoveHandler, and only once it actually moves. A failed plan uses it to avoid
        /// a second heuristic move after the unit has already moved.
        /// </summary>
        private bool hasMoved;
        /// <summary>
        /// Excluded from the cached tile state only until the first CacheStartingTileStatus call,
        /// which resets it to null.
        /// </summary>
        private Tile startingTile;
        private List<Tile> moveTiles = new List<Tile>();
        /// <summary>
        /// While true, HeuristicMoveHandler leaves the unit in place when it already stands on the
        /// best-scoring tile.
        /// </summary>
        private bool isCasting = false;

        private class ScoreNode
        {
            public double AbilityScore { get; set; }
            public double MoveScore { get; set; }
            public Ability Ability { get; set; }
            public Tile CastTile { get; set; }
            public Tile MoveTile { get; set; }
            /// <summary>
            /// Weighted sum of both parts. For example, with both global weights equal to 1, a node
            /// with AbilityScore 2 and MoveScore -3 scores -1.
            /// </summary>
            public double Score => (AbilityScore * GlobalSettings.AIScore_UtilityImportance) + (MoveScore * GlobalSettings.AIScore_PositionImportance);
        }

        public GeneralAIBehaviour(ITargetSelector targetSelector)
        {
            this.targetSelector = targetSelector;
        }

        public IEnumerator<IFlowResponse> OnPlay(Unit unit)
        {
            hasMoved = false;
            isCasting = false;
            unit.MovedPoints = 0;
            startingTile = unit.Tile;
            moveTiles = AvailableMoveTiles(unit);
            // The current tile is added so that staying put is scored as one of the options.
            moveTiles.Add(unit.Tile);
            var primaryTarget = targetSelector.GetPrimaryTarget();

            Logger.Log($"[AI] Unit {unit} selected target {primaryTarget} that is on {primaryTarget?.Tile?.Coordinates}");
            var availableAbilities = unit.AvailableAbilities.ToList();
            Logger.Log($"[AI] Unit {unit} available abilities: {availableAbilities.Count}.");

            //Find Best Ability to cast
            var bestScore = FindBestScore(unit, moveTiles, availableAbilities);
            yield return null;
            // Caches tile state before any movement, while startingTile still holds the tile the
            // turn began on.
            CacheStartingTileStatus(unit);
            yield return null;

            switch (bestScore)
            {
                // Null means either the unit has no available abilities or no scores were
                // produced. In the first case not even move-only options were scored.
                case null:
                    Logger.Log($"[AI] Unit {unit} casts no ability (no or low score found).", Logger.Verbosity.Normal);
                    HeuristicMoveHandler(unit, primaryTarget);
                    yield return null;
                    unit.Trigger<Unit.OnUnitTurnEnd>(unit.Id);
                    yield break;
                // Move-only nodes carry AbilityScore 0.1, so whenever one of them ranks first the
                // turn falls into this branch and the unit only makes a heuristic move.
                case ScoreNode lowScore when lowScore.AbilityScore < 1.0:
                    Logger.Log($"[AI] Unit {unit} casts no ability (no or low score found).", Logger.Verbosity.Normal);
                    Logger.Log($"[AI] Unit {unit} (Score A{bestScore.AbilityScore}+M{bestScore.MoveScore} = {bestScore.Score})", Logger.Verbosity.Normal);
                    HeuristicMoveHandler(unit, primaryTarget);
                    yield return null;
                    unit.Trigger<Unit.OnUnitTurnEnd>(unit.Id);
                    yield break;

            }

            Logger.Log($"[AI] Unit {unit} chose to cast {bestScore.Ability.StaticId} from tile {bestScore.MoveTile.Coordinates} on tile {bestScore.CastTile.Coordinates} (Score A{bestScore.AbilityScore}+M{bestScore.MoveScore} = {bestScore.Score})", Logger.Verbosity.Normal);
            isCasting = true;

            //PLAN: First try move
            if (bestScore.MoveTile.Id != unit.Tile.Id && unit.Move > 0)
            {
                MoveHandler(unit, bestScore.MoveTile);
                yield return null;
            }

            CacheStartingTileStatus(unit);

            //Before we cast we validate that the cast target is still castable. If not we do abort and log AI cannot execute plan
            if (!bestScore.Ability.CanUseOnTile(unit.Tile, bestScore.CastTile))
            {
                Logger.Log($"[AI] Unit {unit} cannot execute plan. Ability is not castable from current tile {unit.Tile.Coordinates}", Logger.Verbosity.Normal);
                // If the unit already moved toward the plan, it does not move again.
                if (!hasMoved)
                {
                    HeuristicMoveHandler(unit, primaryTarget);
                }
                unit.Trigger<Unit.OnUnitTurnEnd>(unit.Id);
                yield break;
            }

            var castRange = bestScore.Ability.CastRange;

            //Manually add one range for none AoE+AoeEffect abilities
            if (bestScore.Ability.EffectRange <= 1)
            {
                // For example, CastRange 3 with EffectRange 1 allows a cast distance of up to 4.
                castRange += 1;
            }

            var castDistance = Pathfinder.GetHamiltonianDistance(unit.Tile.Coordinates, bestScore.CastTile.Coordinates);
            if (castDistance <= castRange && bestScore.Ability.CanUseOnTile(unit.Tile, bestScore.CastTile))
            {
                unit.UseAbility(bestScore.Ability, bestScore.CastTile);
            }
            else
            {
                Logger.LogWarning($"[AI] Unit {unit} chose to cast ability {bestScore.Ability.StaticId} illegally on tile {bestScore.CastTile.Coordinates}.");
                // This only checks whether any cast tile exists. If some do, nothing is cast and
                // the turn simply ends below.
                var availableCastTile = bestScore.Ability.AvailableTilesToCast(unit.Tile);
                if (availableCastTile == null || !availableCastTile.Any())
                {
                    Logger.Log($"[AI] Unit {unit} cannot execute plan. No tiles available to be cast on.", Logger.Verbosity.Normal);
                    unit.Trigger<Unit.OnUnitTurnEnd>(unit.Id);
                    yield break;
                }
            }

            // A unit that died while casting gets no turn-end trigger from here.
            if (!unit.IsAlive) yield break;
            unit.Trigger<Unit.OnUnitTurnEnd>(unit.Id);

        }

        /// <summary>
        /// Ranks tiles for the heuristic move. It returns 0 on null input, a very large penalty for
        /// a damaging tile when the minion is at or below a quarter of its health, and otherwise
        /// the tile's PathfinderValue minus its weighted distance to the target, so nearer tiles
        /// rank higher.
        /// </summary>
        private double ScoreMoveTile(Tile t, Unit minion, Unit target)
        {
            if (t == null || minion == null || target == null)
                return 0;

            // Ignore if low hp and standing in bad
            if (minion.Health <= (minion.MaxHealth * 0.25) &&
                t.TileEffect != null &&
                t.TileEffect.IsDamaging)
            {
                return -100000;
            }

            //Calculate distance to target.
            var distance = Pathfinder.GetHamiltonianDistance(t.Coordinates, target.Tile.Coordinates);
            Logger.Log($"[AI] Distance Value: {distance * GlobalSettings.AIScore_ProximityValue}");
            var pathfinderValue = t.PathfinderValue;
            Logger.Log($"[AI] PF Value: {pathfinderValue}");
            return pathfinderValue - (distance * GlobalSettings.AIScore_ProximityValue);


        }

        /// <summary>
        /// Reads the move range from the unit's "Move" attribute and keeps only the reachable tiles
        /// the unit can move to.
        /// </summary>
        private List<Tile> AvailableMoveTiles(Unit unit)
        {
            var moveRange = unit.ValueOf<int>(Unit.UnitAttr.Move.ToString());
            return Pathfinder
                .FindReachableTiles(unit.Tile, moveRange, t => unit.CanMoveTo(t as UntamedTactics.Domain.Tile))
                .Select(t => t as Tile)
                .ToList();
        }

        /// <summary>
        /// For each move tile, adds one node per ability and cast tile where that tile holds a Unit
        /// or has a free spot. It also adds one move-only node with a null ability. The result is
        /// sorted by Score, highest first.
        /// </summary>
        private List<ScoreNode> CalculateScores(Unit unit, List<Tile> moveTiles, List<Ability> abilities)
        {
            var scores = new List<ScoreNode>();
            moveTiles.ForEach(moveTile =>
            {
                abilities.ForEach(a =>
                {
                    // Null abilities are skipped, but the move-only node for this tile is still
                    // added.
                    if (a == null) return;
                    var castTiles = a.AvailableTilesToCast(moveTile).ToList();
                    castTiles.ForEach(t =>
                    {
                        var abilityScore = 0.0;
                        var moveScore = 0.0;

                        if (t.Placeables.OfType<Unit>().Any() || t.HasFreeSpot)
                        {
                            moveScore = CalculateMoveScore(unit.Tile, moveTile);
                            abilityScore = a.Weight(moveTile, t);
                            scores.Add(new ScoreNode
                            {
                                Ability = a,
                                CastTile = t,
                                AbilityScore = abilityScore,
                                MoveTile = moveTile,
                                MoveScore = moveScore
                            });
                        }
                    });
                });
                // Uses the fixed 0.1 ability score so that these nodes rank below any real ability
                // plan that has a comparable move score.
                var moveOnlyScore = CalculateMoveScore(unit.Tile, moveTile);
                scores.Add(new ScoreNode
                {
                    Ability = null,
                    CastTile = null,
                    AbilityScore = 0.1,
                    MoveTile = moveTile,
                    MoveScore = moveOnlyScore
                });
            });
            return scores.OrderByDescending(s => s.Score).ToList();
        }
        /// <summary>
        /// Scores the path from origin to target. The path may only enter tiles that have a free
        /// spot and is capped at 100. When no path is found the score is 0.
        /// </summary>
        private double CalculateMoveScore(Tile origin, Tile target, Ability ability = null)
        {
            if (origin == null || target == null) return 0;

            var path = Pathfinder.GetPath(origin, target, 100, (t1, t2) => (t2 as UntamedTactics.Domain.Tile).HasFreeSpot);
            if (path == null || !path.Any()) return 0;

            var pathTiles = path.Select(t => t as Tile).ToList();
            var pathScore = 0.0;
            if (pathTiles != null && pathTiles.Any())
                pathScore = pathTiles.Sum(t => t.PathfinderValue);
            var vectorDistance = Pathfinder.GetVectorDistance(origin, target);
            // The target's PathfinderValue is added on top of the summed path values.
            pathScore += target.PathfinderValue;
            Logger.Log($"[AI] PathScore: {pathScore}");
            if (ability == null)
                return -1 * (vectorDistance / 2.0) + pathScore;

            // Ranged abilities reward distance, while Melee and untagged abilities penalise it.
            if (ability.CurrentTags.Contains("Ranged"))
            {
                return vectorDistance + pathScore;
            }
            else if (ability.CurrentTags.Contains("Melee"))
            {
                return -1 * vectorDistance + pathScore;
            }
            return -1 * vectorDistance + pathScore;
        }

        private ScoreNode FindBestScore(Unit unit, List<Tile> moveTiles, List<Ability> abilities)
        {
            if (abilities == null || !abilities.Any())
            {
                Logger.Log($"[AI] Unit {unit} has no available abilities", Logger.Verbosity.Normal);
                return null;
            }

            //Sort and pick best score
            var scores = CalculateScores(unit, moveTiles, abilities);
            if (scores == null || !scores.Any())
            {
                Logger.Log($"[AI] Unit {unit} found no plan of action", Logger.Verbosity.Normal);
                return null;
            }

            // The list is already sorted, so the first node is the highest Score.
            return scores.FirstOrDefault();
        }

        /// <summary>
        /// Moves toward primaryTarget using ScoreMoveTile. It does nothing when either unit is
        /// missing, Move is 0, or no tiles are reachable.
        /// </summary>
        private void HeuristicMoveHandler(Unit unit, Unit primaryTarget)
        {
            if (unit == null || primaryTarget == null) return;
            if (unit.Move == 0) return;

            var availableMoveTiles = AvailableMoveTiles(unit);
            if (availableMoveTiles == null || !availableMoveTiles.Any())
                return;

            var bestTile = availableMoveTiles.OrderByDescending(t => ScoreMoveTile(t, unit, primaryTarget)).First();

            if (unit.Tile == bestTile)
            {
                Logger.Log($"[AI] Unit {unit} already on the best tile.", Logger.Verbosity.Normal);
                if (!isCasting)
                {
                    Logger.Log($"[AI] Unit {unit} is not using Ability, so taking 2nd move option.", Logger.Verbosity.Normal);
                    // The fallback is the first other tile in reachable-list order, not the
                    // next-best score.
                    if (availableMoveTiles.Exists(x => x.Id != bestTile.Id))
                        MoveHandler(unit, availableMoveTiles.First(x => x.Id != bestTile.Id));
                }
            }
            else
            {
                MoveHandler(unit, bestTile);
            }
        }

        /// <summary>
        /// Walks the unit toward target, limited to its remaining move points, stores the path on
        /// the Minion and refreshes the cached tile state. With no points left it returns without
        /// setting hasMoved.
        /// </summary>
        private void MoveHandler(Unit unit, Tile target)
        {
            if (target == null) return;
            int move = unit.MovePointsRemaining;
            if (move <= 0)
                return;

            hasMoved = true;

            // The length limit is move + 1, so the path can hold the start tile plus one step per
            // move point.
            var path = Pathfinder.ApproachTile(unit.Tile, target, 400, unit.CanWalkToTile, null, false, move + 1);
            unit.MoveOnPath(path);


            (unit as Minion).CurrentMovementPath = path;
            //Gets total afected tiles
            CacheStartingTileStatus(unit);
        }

        /// <summary>
        /// Stores on the Minion the ids of every grid tile that has no free spot. It leaves out the
        /// starting tile, the unit's current tile and this turn's reachable tiles.
        /// </summary>
        private void CacheStartingTileStatus(Unit unit)
        {            //Gets total afected tiles
            (unit as Minion).TileStateAfterMovement = unit.Tile.Grid.Tiles.Select(t => t as Tile).Where(a => !a.HasFreeSpot && a != startingTile && a != unit.Tile && !moveTiles.Contains(a)).Select(t => t.Id).ToList();
            // Cleared so that later calls during the same turn no longer exclude the original
            // tile.
            startingTile = null;
        }
    }
}
