using System;
using System.Collections.Generic;
using System.Linq;
using UntamedTactics.Overworld.Domain.GameDesign.Battle;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;
using UntamedTactics.Overworld.Domain.Other.Achievement;
using UntamedTactics.Overworld.Domain.SaveState;
using UntamedTactics.Overworld.Domain.SessionReport;

namespace UntamedTactics.Overworld.Domain
{
    /// <summary>
    /// What the battle reports back to the overworld: gold, loot kept by the party's heroes,
    /// achievement progress and the battle stats.
    /// </summary>
    public class OverworldAPI
    {
        public Session ActiveSession { get; set; }
        public Party ActiveParty { get; set; }
        public LootController LootController { get; set; }
        public AchievementsController AchievementsController { get; set; } = new AchievementsController();

        /// <summary>
        /// Raised with (gained, new total).
        /// </summary>
        public Action<int, int> OnGainGold;
        public Action<int, int> OnGainUpgrades;
        public Action<int, int> OnGainArtefacts;

        public int Gold { get; private set; }

        /// <summary>
        /// Gems socketed during battles, by overworld hero id and ability name.
        /// </summary>
        public Dictionary<(int HeroId, string AbilityId), Gem> EquippedGems { get; } = new Dictionary<(int HeroId, string AbilityId), Gem>();

        /// <summary>
        /// The reports of the battles fought, in order.
        /// </summary>
        public List<BattleStats> ReceivedBattleStats { get; } = new List<BattleStats>();

        public OverworldAPI(Session session, LootController lootController)
        {
            ActiveSession = session;
            ActiveParty = session?.Party;
            LootController = lootController;
        }

        /// <summary>
        /// The party's heroes.
        /// </summary>
        public List<Hero> Heroes => ActiveParty?.Heroes ?? new List<Hero>();

        public void AwardGold(int amount, bool notify)
        {
            Gold += amount;
            if (notify) OnGainGold?.Invoke(amount, Gold);
        }

        /// <summary>
        /// Pays for sold loot.
        /// </summary>
        public void AwardCurrency(int amount)
        {
            AwardGold(amount, true);
        }

        public void LootTome(int heroId, Tome tome)
        {
            var hero = FindHero(heroId);
            if (hero != null && tome.Effects != null && tome.Effects.Any()) hero.AddModifiers(tome.Effects);
        }

        /// <summary>
        /// Adds the item unless the hero already holds it (gains are reported again after the battle).
        /// </summary>
        public void EquipItem(Item item, int heroId)
        {
            var hero = FindHero(heroId);
            if (hero != null && !hero.Items.Any(i => i.Id == item.Id)) hero.Items.Add(item);
        }

        public void UnequipItem(int itemId, int heroId)
        {
            FindHero(heroId)?.Items.RemoveAll(i => i.Id == itemId);
        }

        public void EquipRune(Rune rune, int heroId)
        {
            FindHero(heroId)?.Runes.Add(rune);
        }

        public void ReplaceRune(Rune newRune, Rune oldRune, int heroId)
        {
            ReplaceRune(newRune, oldRune.Id, heroId);
        }

        public void ReplaceRune(Rune newRune, int oldRuneId, int heroId)
        {
            var hero = FindHero(heroId);
            if (hero == null) return;
            hero.Runes.RemoveAll(r => r.Id == oldRuneId);
            hero.Runes.Add(newRune);
        }

        /// <summary>
        /// Sockets the gem into the hero's ability data, so the next battle applies it.
        /// </summary>
        public void EquipGem(Gem gem, int heroId, string abilityId)
        {
            EquippedGems[(heroId, abilityId)] = gem;
            var ability = FindHero(heroId)?.Abilities.FirstOrDefault(a => a.Name == abilityId);
            if (ability?.Attributes != null) ability.Attributes["Gem"] = new Nest.Core.Domain.Data.Attribute("Gem", gem.Name);
        }

        public void AddBattleStats(BattleStats stats)
        {
            ReceivedBattleStats.Add(stats);
        }

        private Hero FindHero(int heroId)
        {
            return Heroes.FirstOrDefault(h => h.Id == heroId);
        }
    }
}
