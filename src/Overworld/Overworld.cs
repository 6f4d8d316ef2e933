using System.Collections.Generic;
using System.Linq;
using Nest.Core.Domain.Data;
using Nest.Core.Util;
using UntamedTactics.Overworld.Domain.GameDesign;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;
using AbilityData = UntamedTactics.Domain.AbilityData;

namespace UntamedTactics.Overworld
{
    /// <summary>
    /// The game-design data, looked up by name.
    /// </summary>
    public interface IGameDataController
    {
        GameDesignData GameDesign { get; }

        /// <summary>
        /// Whether there is a buff with this id (tile types use it for their effect).
        /// </summary>
        bool HasData(string id);
        DataObject GetDefaultBuff(string id);
        /// <summary>
        /// Gem recipes and interactables.
        /// </summary>
        DataObject GetDefaultObject(string id);
        AbilityData GetDefaultAbility(string id);
        LootItem GetDefaultLoot(string id);
        Domain.GameDesign.Battle.Obstacle GetDefaultObstacle(string id);
        /// <summary>
        /// Minion or hero data.
        /// </summary>
        Domain.GameDesign.Unit GetDefaultUnit(string id);
    }

    /// <summary>
    /// Draws random loot from the design's loot list.
    /// </summary>
    public class LootController
    {
        public ContentController contentController;

        private readonly GameDesignData design;

        /// <summary>
        /// The elite rune pool starts as every rune in the design's loot.
        /// </summary>
        public LootController(GameDesignData design)
        {
            this.design = design;
            contentController = new ContentController
            {
                EliteRunePool = design.AllLoot.OfType<Rune>().ToList()
            };
        }

        /// <summary>
        /// Any loot of that rarity; any loot at all when there is none of it.
        /// </summary>
        public LootItem GenerateRandomLoot(Rarity rarity)
        {
            return Pick(design.AllLoot.Where(l => l.Rarity == rarity)) ?? Pick(design.AllLoot);
        }

        public LootItem GenerateRandomLootGem()
        {
            return Pick(design.AllLoot.OfType<Gem>());
        }

        public LootItem GenerateRandomLootRune()
        {
            return Pick(design.AllLoot.OfType<Rune>());
        }

        public LootItem GenerateRandomLootItem()
        {
            return Pick(design.AllLoot.OfType<Item>());
        }

        /// <summary>
        /// Gold loot of that rarity; any gold loot when there is none of it.
        /// </summary>
        public LootItem GenerateGold(Rarity rarity)
        {
            var gold = design.AllLoot.OfType<GoldLoot>().ToList();
            return Pick(gold.Where(g => g.Rarity == rarity)) ?? Pick(gold);
        }

        public LootItem GenerateArtefact()
        {
            return Pick(design.AllLoot.OfType<Artefact>());
        }

        /// <summary>
        /// A random element, or null when there is none.
        /// </summary>
        private static LootItem Pick(IEnumerable<LootItem> loot)
        {
            var list = loot.ToList();
            return list.Count == 0 ? null : list[RNG.Range(0, list.Count)];
        }
    }

    public class ContentController
    {
        /// <summary>
        /// Runes handed out to elite units.
        /// </summary>
        public List<Rune> EliteRunePool { get; set; } = new List<Rune>();
    }
}
