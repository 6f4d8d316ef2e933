/*
 * Runs one battle encounter as a coroutine-driven game flow. The constructor wires the encounter,
 * object factory and battle setup, and forwards overworld gold, upgrade and artefact gains as
 * context events for the first player. GameFlow checks there are two players, sets each one up,
 * runs MainGameLoop to completion, triggers FightEnd and then runs EndGameFlowHandler, which hands
 * out loot on a win, records battle stats and triggers BattleEnd. Turn order lives in
 * allUnitsPool, sorted by Speed with ties broken by ascending Id, and it is rebuilt after every
 * action so that changed speeds and newly added units take effect. The static s_instance points at
 * the running flow from construction until the end handler clears it.
 */
using Nest.Core.Domain;
using Nest.Core.Flows;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UntamedTactics.Domain;
using UntamedTactics.Generation;
using UntamedTactics.Overworld;
using UntamedTactics.Overworld.Domain;
using UntamedTactics.Overworld.Domain.GameDesign;
using UntamedTactics.Overworld.Domain.GameDesign.WorldSetup;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;
using UntamedTactics.Overworld.Domain.SessionReport;
using Nest.Core.Logging;
using Unit = UntamedTactics.Domain.Unit;

namespace UntamedTactics
{
    /// <summary>
    /// GameFlows main loop
    /// </summary>
    public class MainGameFlow : IGameFlow
    {
        private readonly Context context;
        private readonly OverworldAPI overworldApi;
        public readonly GameAPI GameApi;
        private readonly ObjectFactory factory;
        private readonly BattleSetup setup;

        /// <summary>
        /// Time the battle started.
        /// </summary>
        private readonly DateTime timeStart;

        private DateTime timeFinish;
        private BattleMap currentBattleMap { get => Encounter.Map; }
        private bool finished = false;
        private readonly BattleEncounter Encounter; 
        private WinCondition winCondition { get => Encounter.WinCondition; } 

        /// <summary>
        /// While the battle runs this measures up to the current time; once EndGameFlowHandler sets
        /// finished and timeFinish, the value is fixed.
        /// </summary>
        public double DurationInSeconds => finished ? timeFinish.Subtract(timeStart).TotalSeconds : DateTime.Now.Subtract(timeStart).TotalSeconds;
        /// <summary>
        /// Set in the constructor and reset to null at the end of EndGameFlowHandler, so it is null
        /// before the first battle and after each battle ends.
        /// </summary>
        public static MainGameFlow s_instance;

        /// <summary>
        /// These delegate types are used as the event keys passed to context.Trigger in the flow
        /// below.
        /// </summary>
        public delegate void BattleStart(int battleStartBonus);

        public delegate void BattleEnd(bool playerHasWon);

        public delegate void RoundStart();

        public delegate void RoundEnd();

        public delegate void FightEnd();

        public MainGameFlow(Context context, ISessionController sessionController, IGameDataController dataController, OverworldAPI api, BattleEncounter encounter)
        {
            s_instance = this;
            timeStart = DateTime.Now; 
            this.context = context;
            overworldApi = api;
            GameApi = new GameAPI(context);
            Encounter = encounter;
            // Encounter must already be assigned here, because currentBattleMap and winCondition
            // both read through it.
            Logger.Log($"[WinCon] Win con {winCondition} (tar{currentBattleMap.SelectedLayout.TargetEnemy})");
            // This needs overworldApi to be assigned first, because it passes the overworld's loot
            // controller into the factory.
            factory = new ObjectFactory(dataController, context, overworldApi.LootController);
            setup = new BattleSetup(context, factory, sessionController);

            // Each handler re-raises the overworld gain as a context event addressed to the first
            // player's id, passing both the amount gained and the new total.
            overworldApi.OnGainGold += delegate (int newGold, int newTotal)
            {
                context.Trigger<Player.OnPlayerReceiveGold>(null, context.Players.First().Id, newGold, newTotal);
            };
            overworldApi.OnGainUpgrades += delegate (int newUpgrades, int newTotal)
            {
                context.Trigger<Player.OnPlayerReceiveUpgrades>(null, context.Players.First().Id, newUpgrades, newTotal);
            };
            overworldApi.OnGainArtefacts += delegate (int newArtefacts, int newTotal)
            {
                context.Trigger<Player.OnPlayerReceiveArtefacts>(null, context.Players.First().Id, newArtefacts, newTotal);
            };
        }
        /// <summary>
        /// List of all units in a single ordinary map
        /// </summary>
        public List<Unit> allUnitsPool { get; private set; } = new List<Unit>();

        /// <summary>
        /// true when the round started for all units else false 
        /// </summary>
        private bool roundStarted = false;

        public IEnumerator<IFlowResponse> GameFlow => this.Flow();

        private IEnumerator<IFlowResponse> Flow()
        {
            // With fewer than two players the flow ends at once, so neither FightEnd nor BattleEnd
            // is triggered.
            if (context.Players.Count < 2)
            {
                Console.WriteLine("Game requires at least two players");
                yield break;
            }
            // Each entry is cast to Player, and every player must be set up with the map and win
            // condition before the main loop starts.
            context.Players.ForEach(p => (p.Player as Player).Setup(factory, overworldApi, currentBattleMap, winCondition));
            context.Players.ForEach(p => Logger.Log($"Player {p.Player.Id} ({p.Player.Name})"));
            var mainLoopRoutine = context.StartCoroutine(this.MainGameLoop());
            // The outer flow polls the started coroutine and only continues once the main loop has
            // finished.
            yield return new WaitUntil(delegate
            {
                return mainLoopRoutine.IsDone;
            });

            context.Trigger<FightEnd>(null);
            
            // End-of-battle handling runs only after FightEnd has been triggered.
            yield return new Coroutine(this.EndGameFlowHandler());
        }
       

        private IEnumerator<IFlowResponse> MainGameLoop()
        {
            setup.SetupEncounter(Encounter);
            yield return null;

            //Refill all units
            context.NestObjects.OfType<Unit>().ToList().ForEach(u => u.Health = u.MaxHealth);
            Console.WriteLine("Game started");

            // This runs after health is refilled, so start-of-combat effects see units at full
            // health.
            context.NestObjects.OfType<Unit>().ToList().ForEach(u => u.OnStartOfCombat());

            // The battle start bonus passed here is always 0.
            context.Trigger<BattleStart>(null, 0);

            yield return null;
            var players = context.AlivePlayers.Select(p => p.Player as Player).ToList();
            // Only alive units of alive players enter the turn order.
            allUnitsPool = players.SelectMany(p => p.Units).Where(u => u != null && u.IsAlive).ToList();
            // Sleeping or stunned units get speed 0 here, so they are placed last in the starting
            // order.
            allUnitsPool = SetupStartingUnitOrder(allUnitsPool);
            var unitPool = allUnitsPool.Where(u => u != null && u.IsAlive).ToList();
            context.Players.ForEach(p => (p.Player as Player).SetOriginalHeroesAmount());
            
            // This holds the ids of units that have acted this round. It stops a unit from acting
            // twice in one round when UpdateOrderList rebuilds allUnitsPool from fresh player unit
            // lists.
            List<int> unitsPlayed = new List<int>();

            context.Trigger<RoundStart>(null);
            roundStarted = true;

            // tutorial
            unitPool.First().Trigger<Player.TutorialCheck>();

            // The battle goes on while at least two players are alive and none of them has won.
            while (context.AlivePlayers.Count > 1 && context.AlivePlayers.TrueForAll(p => !(p.Player as Player).Won))
            {
                var nextUnitToPlay = unitPool.First();
                if (nextUnitToPlay != null)
                {
                    // The unit's action is yielded as a flow response and completes before its
                    // Played flag is set.
                    yield return nextUnitToPlay.Act();
                    nextUnitToPlay.Played = true;
                    // sleep handling
                    players.SelectMany(p => p.Units).ToList().ForEach(u => { if (u.IsAlive) u.CheckForEndSleep(); });
                    // Performing loot related administration
                    foreach (var player in players)
                    {
                        yield return new Coroutine(player.LootHandler());
                    }
                    // ending the fight if a player has won
                    if (players.Any(p => p.Won))
                    {
                        // Leaving here skips the order update and the round bookkeeping;
                        // MainGameLoop then ends and Flow moves on to FightEnd.
                        break;
                    }
                    unitsPlayed.Add(nextUnitToPlay.Id);
                } 
                // Re-sorting after every action lets speed changes and newly added units affect
                // who acts next.
                UpdateOrderList();

                unitPool = allUnitsPool.Where(u => u != null && u.IsAlive && !u.Played && !unitsPlayed.Contains(u.Id)).ToList();
                // When no unplayed unit remains, RoundEnd and then RoundStart fire with a yield
                // after each. Delayed spawns are ticked only after the new round has started, and
                // every alive unit becomes eligible again.
                if (unitPool.Count == 0)
                {
                    context.Trigger<RoundEnd>(null);
                    yield return null;
                    
                    context.Trigger<RoundStart>(null);
                    yield return null;

                    setup.TickDelayedSpawns();
                    unitsPlayed.Clear();
                    unitPool = allUnitsPool.Where(u => u != null && u.IsAlive).ToList();
                    unitPool.ForEach(x => x.Played = false);
                }
            }
        }
        private List<Unit> SetupStartingUnitOrder(List<Unit> list)
        {
            // This is the same list object as the argument, so the speed changes below alter the
            // units themselves.
            List<Unit> reorderdList = list;
            reorderdList.ForEach(x =>
            {
                if (x is Minion m) m.DetermineHeroProximity();
                if (x.IsSleeping || x.IsStunned)
                {
                    x.Speed = 0;
                }
            });

            reorderdList = ReorderDublicatesInCharaterList(reorderdList);

            for (int i = 0; i < reorderdList.Count(); i++)
            {
                // Positions are written back as descending values: with three units the first gets
                // Speed and Initiative 3, then 2, then 1, which keeps the same order when the list
                // is sorted again.
                reorderdList[i].Speed = reorderdList.Count() - i;
                reorderdList[i].Initiative = reorderdList.Count() - i;
                reorderdList[i].Played = false;
            }
            return reorderdList;
        }
        public void UpdateOrderList()
        {
            if (roundStarted)
            {
                allUnitsPool = ReOrderdList(context.AlivePlayers.Select(p => p.Player as Player).ToList().SelectMany(p => p.Units).Where(u => u != null && u.IsAlive).ToList());
            }
        }
        private List<Unit> ReOrderdList(List<Unit> list)
        {
            List<Unit> reorderdList = ReorderDublicatesInCharaterList(list);
            // Only Initiative is rewritten here; Speed stays as the sort key, so changes to speed
            // made during the battle keep affecting the order.
            for (int i = 0; i < reorderdList.Count(); i++) reorderdList[i].Initiative = reorderdList.Count() - i;
            return reorderdList;
        }
        private List<Unit> ReorderDublicatesInCharaterList(List<Unit> list)
        {
            // OrderByDescending keeps equal speeds next to each other, so each group of ties is
            // one contiguous run.
            List<Unit> reorderdList = list.OrderByDescending(x => x.Speed).ToList();
            for (int i = 0; i < reorderdList.Count() - 1; i++)
            {
                if (reorderdList[i].Speed == reorderdList[i + 1].Speed)
                {
                    // For example, speeds 5 (Id 9), 5 (Id 2), 3 become 5 (Id 2), 5 (Id 9), 3. The
                    // tied run is overwritten in ascending Id order, and i is advanced to its last
                    // element, so the outer loop continues after the group.
                    List<Unit> dublicateList = reorderdList.Where(x => reorderdList[i].Speed == x.Speed).ToList().OrderBy(u => u.Id).ToList();
                    for (int j = 0; j < dublicateList.Count; j++)
                    {
                        reorderdList[i] = dublicateList[j];
                        if (j < dublicateList.Count - 1) i++;
                    }
                }
            }
            return reorderdList;
        }
        // This can be used to put summoned units in the list. In normal circumstances it will be The last to play
        public void AddNewUnitToOrder(Unit newUnit)
        {
            // Adding at the end of the list
            newUnit.Speed = 1;
            // Every unit already in the pool is then raised by one, so the new unit ranks below
            // them all. For example, speeds 3, 2, 1 become 4, 3, 2, with the new unit at 1.
            newUnit.Initiative = 1;

            foreach (Unit u in allUnitsPool)
            {
                u.Speed++;
                u.Initiative++;
            }
            // The rebuild takes units from the players' own lists, so the new unit is placed in
            // the order only if it belongs to an alive player's units.
            UpdateOrderList();
        }

        public BattleStats GenerateBattleStats()
        {
            // Only alive players and their alive heroes are counted, so figures from players or
            // heroes that died are left out.
            var players = context.AlivePlayers.Select(p => p.Player as Player).ToList();

            var stats = new BattleStats
            {
                Duration = DurationInSeconds,

                ParleyUses = players.Sum(p => p.ParleyUses),
                HeroSwitches = players.Sum(p => p.HeroSwitches),
                AbilityCasts = players.SelectMany(p => p.HeroesAlive.SelectMany(h => h.AbilityCasts)).Select(c => new Tuple<string, int>(c.Key, c.Value))
                    .ToList(),
                EncounterName = Encounter.Name
            };

            return stats;
        }

        private IEnumerator<IFlowResponse> EndGameFlowHandler()
        {
            Nest.Core.Logging.Logger.Log("Battle finished");
            var localPlayer = context.Players[0].Player as Player;
            // The local player is taken to be the first player, and counts as winning if still
            // alive or if marked as having won.
            var playerWon = localPlayer.IsAlive || localPlayer.Won;


            if (playerWon)
            {
                // Handling hero inventory
                for (int i = 0; i < localPlayer.OriginalHeroes.Count; i++)
                {
                    Nest.Core.Logging.Logger.Log("[Loot] Removing all Items.");
                    localPlayer.OriginalHeroes[i].UpdateEquippedItemsAfterCombat();
                }

                // give loot
                context.NestObjects.OfType<Interactable>().Where(b => b.InteractableId.Value == "LootChest").ToList()
                    .ForEach(p =>
                    {
                        // The loot list is read from each interactable whose id is LootChest, and
                        // all of it goes to the local player.
                        var loot = p.ValueOf<List<LootItem>>(Interactable.InteractableAttr.Loot.ToString());
                        localPlayer.AddLoot(loot);
                    });

                var players = context.AlivePlayers.Select(p => p.Player as Player).ToList();
                foreach (var player in players)
                {
                    yield return new Coroutine(player.LootHandler());
                }
            }

            finished = true;
            // Both values are set before the stats are generated, so the recorded duration ends at
            // this moment.
            timeFinish = DateTime.Now;

            // The handlers added in the constructor are cleared.
            overworldApi.OnGainGold = null;
            overworldApi.OnGainUpgrades = null;
            overworldApi.OnGainArtefacts = null;
            overworldApi.AddBattleStats(GenerateBattleStats());
            context.Trigger<BattleEnd>(null, playerWon);
            // Clearing the static reference marks that no battle flow is running any more.
            if (s_instance != null) s_instance = null; 
            Logger.Log("Game finished");
        }
    }
}
