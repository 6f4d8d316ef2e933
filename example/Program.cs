/*
 * Runs one battle in the console. Main reads the encounter name and difficulty from the arguments,
 * builds a Battle, prints every engine event, and hands the flow to FlowRunner.Run with Choose as
 * the callback for each player prompt. Choose draws the board with PrintBoard and Cell, lists the
 * actions with Describe and Held, and turns a typed line into an action index plus parameters,
 * which Problem checks before they are returned. The static battle field is set in Main before the
 * flow starts, and Problem, Held and PrintBoard read it, so they rely on that order. When the flow
 * returns, Main prints the result, the stats sent to the overworld and the party heroes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Domain;
using Nest.Core.Flows;
using UntamedTactics.Domain;
using UntamedTactics.PlayerActions;
using DesignHero = UntamedTactics.Overworld.Domain.GameDesign.Battle.Hero;

namespace UntamedTactics.Example
{
    /// <summary>
    /// The start: runs one battle in the console. The player at the keyboard answers each prompt
    /// with "N [param ...]"; the minions play themselves.
    /// Usage: dotnet run --project example -- [encounter] [difficulty 0-3]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Assigned once in Main, before FlowRunner.Run, and read by every prompt helper below.
        /// </summary>
        private static Battle battle;

        /// <summary>
        /// The parley effects that Unit.ParleyEffectUsed carries out itself, without the data file.
        /// </summary>
        private static readonly string[] Remarks = { "Charming Joke", "Charming Joke 2", "Charming Joke +", "Hilarious Joke", "Charming Joke + 2", "Hilarious Joke 2", "Seductive Remark", "Seductive Remark 2" };

        /// <summary>
        /// Returns 1 for a bad difficulty or an unknown encounter, and 0 after the battle has run
        /// to its end.
        /// </summary>
        public static int Main(string[] args)
        {
            var name = args.Length > 0 ? args[0] : "Skirmish";
            // Loaded here and passed to Battle.Create, so the same data can list the encounter
            // names when the lookup fails.
            var data = Overworld.GameDataController.Load(Battle.DataPath);
            var difficulty = 1;
            // The difficulty stays 1 when there is no second argument. "5" parses but fails the
            // range check, and "x" fails to parse, so both print the message and exit.
            if (args.Length > 1 && !(int.TryParse(args[1], out difficulty) && difficulty >= 0 && difficulty <= 3))
            {
                Console.WriteLine($"Difficulty '{args[1]}' is not a number from 0 to 3.");
                return 1;
            }
            // Create returns null for an encounter name the data does not hold.
            battle = Battle.Create(name, difficulty, data);
            if (battle == null)
            {
                Console.WriteLine($"Unknown encounter '{name}'. Encounters: {string.Join(", ", data.EncounterNames)}");
                return 1;
            }
            // Prints each event with its arguments. Show makes abilities, tiles and collections
            // readable.
            battle.Context.EventHandler.OnAnyEvent += (evt, a) => Console.WriteLine($"  * {evt}({string.Join(", ", a.Select(Show))})");
            Console.WriteLine($"Encounter {battle.Encounter.Name}: {battle.Encounter.WinCondition}");

            // Blocks until the flow ends. Each time the flow waits for the local player, Choose is
            // called and its action and parameters are passed back.
            FlowRunner.Run(battle.Flow, battle.Context, Choose);

            // Counts as a win when Local.Won is set or the local player is still alive.
            Console.WriteLine(battle.Local.Won || battle.Local.IsAlive ? "You won." : "You lost.");
            // Prints one line for each stats record the overworld received. Each ability cast pair
            // is shown as "name xcount".
            foreach (var s in battle.Overworld.ReceivedBattleStats)
                Console.WriteLine($"Stats sent to the overworld: encounter {s.EncounterName}, {s.Duration:0.0} s, parley uses {s.ParleyUses}, hero switches {s.HeroSwitches}, casts {string.Join(", ", s.AbilityCasts.Select(c => $"{c.Item1} x{c.Item2}"))}; gold {battle.Overworld.Gold}");
            // Gems come from EquippedGems, keyed by hero id and ability id and filtered to this
            // hero's id.
            foreach (var h in battle.Overworld.Heroes)
                Console.WriteLine($"Party hero OW#{h.Id} {h.Name}: MaxHealth {h.ValueOf<int>("MaxHealth")}, items [{string.Join(", ", h.Items.Select(i => i.Name))}], runes [{string.Join(", ", h.Runes.Select(r => r.Name))}], gems [{string.Join(", ", battle.Overworld.EquippedGems.Where(g => g.Key.HeroId == h.Id).Select(g => $"{g.Key.AbilityId}: {g.Value.Name}"))}]");
            return 0;
        }

        /// <summary>
        /// Loops until a line names a listed index and passes Problem. At the end of input it
        /// returns the EndTurnAction if one is offered, otherwise the first action, with no
        /// parameters.
        /// </summary>
        private static (PlayerAction, object[]) Choose(WaitForPlayerResponse response)
        {
            PrintBoard();
            for (var i = 0; i < response.Actions.Count; i++)
            {
                var a = response.Actions[i];
                // Prints the index, the description and, after an arrow, the ids of any available
                // targets.
                Console.WriteLine($"{i}. {Describe(a)}{(a.AvailableTargets.Any() ? " -> " + string.Join(" ", a.AvailableTargets.Select(t => t.Id)) : "")}");
            }
            while (true)
            {
                Console.Write("> ");
                var line = Console.ReadLine();
                // ReadLine returns null once input is closed, so the flow can still move on
                // without the keyboard.
                if (line == null)
                    return (response.Actions.FirstOrDefault(a => a is EndTurnAction) ?? response.Actions[0], new object[0]);
                var words = System.Text.RegularExpressions.Regex.Matches(line, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToArray();
                if (words.Length > 0 && int.TryParse(words[0], out var n) && n >= 0 && n < response.Actions.Count)
                {
                    // Words that parse as int become ints and the others stay strings, so the
                    // example above gives the parameters 5, "Charming Joke" and 1.
                    var parameters = words.Skip(1).Select(w => int.TryParse(w, out var v) ? (object)v : w).ToArray();
                    var problem = Problem(response.Actions[n], parameters);
                    if (problem == null)
                        return (response.Actions[n], parameters);
                    Console.WriteLine(problem);
                    continue;
                }
                // Reached when the first word is missing, is not a number, or is outside the
                // listed range.
                Console.WriteLine($"Choose an action from 0 to {response.Actions.Count - 1}.");
            }
        }

        /// <summary>
        /// What the line lacks for the action, or names that the action doesn't offer; null when
        /// the action can take it.
        /// </summary>
        private static string Problem(PlayerAction a, object[] p)
        {
            // A missing position becomes null, so a short line yields nulls rather than an
            // exception.
            var (first, second) = (p.ElementAtOrDefault(0), p.ElementAtOrDefault(1));
            // hero is the local player's original hero whose OverworldId equals the first
            // parameter, and party is the overworld hero with that id. Either is null when nothing
            // matches.
            var hero = battle.Local.OriginalHeroes.FirstOrDefault(h => h.OverworldId.Equals(first));
            var party = battle.Overworld.Heroes.FirstOrDefault(h => h.Id == hero?.OverworldId);
            // The arms are tried in order and the first match is the message. For a ParleyAction
            // with the parameters 5 and "Hilarious Joke", the level-count arm fires before the
            // effect-name arm.
            return a switch
            {
                _ when a.RequiresTarget && !a.AvailableTargets.Any(t => t.Id.Equals(first)) => "This action needs one of its listed targets.",
                ParleyAction when p.Length < 3 || !(p[2] is int) => "Parley needs a minion tile, an effect and a level.",
                ParleyAction when battle.Data.GetDefaultAbility(second.ToString()) == null && !Remarks.Contains(second.ToString()) => $"The data file holds no effect '{second}'.",
                LootItemAction or LootRuneAction or LootGemAction or LootTomeAction when hero == null => "Give the OW id of a party hero.",
                LootItemAction when second != null && party?.Items.Any(i => i.Id.Equals(second)) != true => "That hero holds no such item.",
                LootRuneAction when second != null && party?.Runes.Any(r => r.Id.Equals(second)) != true => "That hero holds no such rune.",
                LootGemAction when !hero.Abilities.Any(ab => ab.StaticId == second?.ToString()) => "Give an ability name of that hero.",
                _ => null
            };
        }

        /// <summary>
        /// Builds the menu label. Loot keeps show which parameters they expect, and item and rune
        /// keeps also list what each party hero already holds.
        /// </summary>
        private static string Describe(PlayerAction a)
        {
            return a switch
            {
                ActivateUnitAbility u => $"{a.Name} {u.ability.StaticId} (cost {u.ability.PowerCost})",
                SellLootAction s => $"{a.Name} {s.Item.Value.Name} for {s.Item.Value.SellPrice}",
                LootItemAction l => $"{a.Name} {l.Item.Value.Name} [hero OW id, item to replace]{Held(h => h.Items)}",
                LootRuneAction l => $"{a.Name} {l.Rune.Value.Name} [hero OW id, rune to replace]{Held(h => h.Runes)}",
                LootGemAction l => $"{a.Name} {l.Gem.Value.Name} [hero OW id, ability name]",
                LootTomeAction l => $"{a.Name} {l.Tome.Value.Name} [hero OW id]",
                LootResourceAction l => $"{a.Name} {l.LootItem.Value.Name}",
                ParleyAction => $"{a.Name} [minion tile, effect, level]",
                _ => a.Name
            };
        }

        /// <summary>
        /// Each party hero's items or runes, id and name, for the second param of a loot keep.
        /// </summary>
        private static string Held(Func<DesignHero, IEnumerable<Nest.Core.Domain.Data.DataObject>> held)
        {
            // For each party hero this produces "; OW#id name: " followed by "id name" pairs,
            // which the player copies into the second parameter.
            return string.Concat(battle.Overworld.Heroes.Select(h => $"; OW#{h.Id} {h.Name}: {string.Join(", ", held(h).Select(o => $"{o.Id} {o.Name}"))}"));
        }

        /// <summary>
        /// Rows print from the highest Y down to 0, so Y grows upward on screen. The grid is
        /// followed by every living unit, then the parley bar and gold.
        /// </summary>
        private static void PrintBoard()
        {
            // The grid comes from the static Generation.BattleSetup, not from the battle field.
            var grid = Generation.BattleSetup.Grid;
            var tiles = grid.Tiles.Cast<Tile>().ToList();
            // Each row holds the tiles of one Y value, ordered by X.
            for (var y = tiles.Max(t => t.Coordinates.Value.Y); y >= 0; y--)
                Console.WriteLine(string.Join(" ", tiles.Where(t => t.Coordinates.Value.Y == y).OrderBy(t => t.Coordinates.Value.X).Select(Cell)));
            // A unit is marked "yours" when its Owner is the local player's Actor; any other owner
            // shows as enemy.
            foreach (var u in battle.Context.NestObjects.OfType<Unit>().Where(u => u.IsAlive))
                Console.WriteLine($"  {u} {(u.Owner == battle.Local.Actor ? "yours" : "enemy")} HP {u.Health}/{u.MaxHealth} at ({u.Tile.Coordinates.Value.X},{u.Tile.Coordinates.Value.Y})" +
                    (u is Hero h ? $" power {h.Power}/{h.PowerMax} moves {h.MovePointsRemaining}" : "") + (u.IsSleeping ? " asleep" : "") + (u.IsStunned ? " stunned" : "") +
                    string.Concat(u.StatusEffects.Where(s => !s.IsHidden).Select(s => $" [{s.Name} {s.Duration}]")));
            Console.WriteLine($"  parley {battle.Local.ParleyBarFill}/{GlobalSettings.ParleyBarFillMax}, gold {battle.Overworld.Gold}");
        }

        /// <summary>
        /// Only the first placeable on a tile is shown. The tile id is right-aligned to 4
        /// characters and the placeable id left-aligned to 8. The marker is "*" for a tile effect,
        /// otherwise "E" for an objective-relevant tile, otherwise a space.
        /// </summary>
        private static string Cell(Tile t)
        {
            var p = t.Placeables.FirstOrDefault();
            var what = p switch
            {
                Unit u => u.UniqueId,
                Interactable i => i.InteractableId.Value,
                Obstacle o => o.ObstacleId.Value,
                _ => "."
            };
            return $"{t.Id,4}:{what,-8}{(t.TileEffect != null ? "*" : t.IsObjectiveRelevant ? "E" : " ")}";
        }

        /// <summary>
        /// Strings are IEnumerable too, so they are excluded from the list case and print whole.
        /// Other collections print recursively as [a b c], and tiles are recognised by type name. A
        /// null prints as null.
        /// </summary>
        private static string Show(object o)
        {
            return o switch
            {
                Ability a => a.StaticId,
                Nest.Core.Domain.NestObject n when n.GetType().Name == "Tile" => $"tile {n.Id}",
                System.Collections.IEnumerable e when !(o is string) => "[" + string.Join(" ", e.Cast<object>().Select(Show)) + "]",
                _ => o?.ToString()
            };
        }
    }
}
