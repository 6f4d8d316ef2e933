using System;
using System.IO;
using System.Linq;
using Nest.Core.Domain;
using UntamedTactics.BonusObjectives;
using UntamedTactics.Domain;
using UntamedTactics.Overworld;
using UntamedTactics.Overworld.Domain;
using UntamedTactics.Overworld.Domain.SaveState;
using UntamedTactics.Overworld.Domain.GameDesign.WorldSetup;
using DesignHero = UntamedTactics.Overworld.Domain.GameDesign.Battle.Hero;

namespace UntamedTactics.Example
{
    /// <summary>
    /// The host's setup of one battle, as the engine, the game client and the overworld would do
    /// it: data, context, the two players, the session with its party, the overworld API, the
    /// encounter, its bonus objective and the flow.
    /// </summary>
    public class Battle : ISessionController
    {
        public static readonly string DataPath = Path.Combine(AppContext.BaseDirectory, "Data", "GameData.json");

        public GameDataController Data { get; }
        public Context Context { get; } = new Context();
        public Player Local { get; }
        public Player Enemy { get; }
        public Session CurrentSession { get; }
        public OverworldAPI Overworld { get; }
        public BattleEncounter Encounter { get; }
        public BonusObjective BonusObjective { get; private set; }
        public MainGameFlow Flow { get; }

        private Battle(GameDataController data, BattleEncounter encounter, int difficulty)
        {
            Data = data;
            Encounter = encounter;
            Local = new Player(Context, "You");
            Enemy = new Player(Context, "Enemy");
            CurrentSession = new Session { LevelScaleFactor = 1, CurrentDifficultyFactor = difficulty };
            CurrentSession.Party.Heroes = data.Party.Select(h => (DesignHero)data.GetDefaultUnit(h)).ToList();
            Overworld = new OverworldAPI(CurrentSession, new LootController(data.GameDesign));
            Flow = new MainGameFlow(Context, this, data, Overworld, encounter);
            var bonus = data.GetBonusObjective(encounter.Name);
            if (bonus == null) return;
            Context.EventHandler.Subscribe<MainGameFlow.BattleStart>(_ => BonusObjective = (BonusObjective)Activator.CreateInstance(Type.GetType($"UntamedTactics.BonusObjectives.{bonus}, UntamedTactics", true), Context, Local));
            // Persistent tracks nothing itself: the overworld sets it on a win in which none of
            // the local player's heroes died.
            Context.EventHandler.Subscribe<MainGameFlow.BattleEnd>(won =>
            {
                if (won && BonusObjective is BonusObjectiveNoDeaths && Local.OriginalHeroes.All(h => h.Health > 0))
                    BonusObjective.UpdateProgress(BonusObjective.ProgressGoal);
            });
        }

        /// <summary>
        /// A battle of the named encounter, or null when the data has no such encounter.
        /// </summary>
        public static Battle Create(string encounter, int difficulty = 1, GameDataController data = null)
        {
            data ??= GameDataController.Load(DataPath);
            var found = data.GetEncounter(encounter);
            return found == null ? null : new Battle(data, found, difficulty);
        }
    }
}
