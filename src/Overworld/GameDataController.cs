/*
 * Loads the game-design JSON into one dictionary per section, mapping each entry's Name to its raw
 * JSON, and builds typed design objects from it on request. Build creates the object, sets Name
 * and DisplayName, and runs a section-specific fill. Fill, Inflict and the unit and loot factories
 * resolve the names inside a definition by calling back into the GetDefault methods, so references
 * resolve recursively. The constructor builds each definition once, so references that throw,
 * through Missing or a failed cast, fail at load. A null or unknown name returns null from the
 * lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Nest.Core.Domain.Data;
using UntamedTactics.Overworld.Domain.GameDesign;
using UntamedTactics.Overworld.Domain.GameDesign.Battle;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;
using UntamedTactics.Overworld.Domain.GameDesign.WorldSetup;
using AbilityData = UntamedTactics.Domain.AbilityData;

namespace UntamedTactics.Overworld
{
    /// <summary>
    /// The game-design data file (src/Data/GameData.json). Definitions are kept by name and built
    /// anew on each request, so every GetDefault* hands out a fresh copy with its references
    /// (status effects, summons, loot, abilities, runes) resolved by name.
    /// </summary>
    public class GameDataController : IGameDataController
    {
        /// <summary>
        /// Makes property names case-insensitive and reads enums as strings. Read and the Effects
        /// attribute use these options.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Maps a section name to a map from entry Name to that entry's raw JSON. ToDictionary
        /// throws when a section repeats a name.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, JsonElement>> sections = new Dictionary<string, Dictionary<string, JsonElement>>();
        /// <summary>
        /// Maps a tile type name to the name of the status effect that the tile gives.
        /// </summary>
        private readonly Dictionary<string, string> tileTypes = new Dictionary<string, string>();

        public GameDesignData GameDesign { get; }

        /// <summary>
        /// The names of the party's heroes, in order.
        /// </summary>
        public List<string> Party { get; }

        public List<string> EncounterNames => sections["Encounters"].Keys.ToList();

        public GameDataController(string json)
        {
            // Clone detaches the root from the parsed JsonDocument, so the stored elements stay
            // valid on their own.
            var root = JsonDocument.Parse(json).RootElement.Clone();
            // A missing section becomes an empty dictionary, so later lookups need no presence
            // check. Each entry must have a string Name, or GetProperty throws.
            foreach (var section in new[] { "StatusEffects", "Abilities", "Units", "Obstacles", "Objects", "Loot", "Encounters" })
            {
                sections[section] = root.TryGetProperty(section, out var list)
                    ? list.EnumerateArray().ToDictionary(e => e.GetProperty("Name").GetString())
                    : new Dictionary<string, JsonElement>();
            }
            // Each tile type value must be a JSON string, or GetString throws.
            if (root.TryGetProperty("TileTypes", out var types))
                foreach (var t in types.EnumerateObject()) tileTypes[t.Name] = t.Value.GetString();
            Party = root.TryGetProperty("Party", out var party) ? party.Deserialize<List<string>>() : new List<string>();

            // Builds every loot definition first. An Item also resolves its ability here.
            GameDesign = new GameDesignData { AllLoot = sections["Loot"].Keys.Select(GetDefaultLoot).ToList() };
            // Every definition is built once here, so a reference to a missing name fails at load.
            foreach (var name in sections["StatusEffects"].Keys) GetDefaultBuff(name);
            foreach (var name in sections["Abilities"].Keys) GetDefaultAbility(name);
            foreach (var name in sections["Units"].Keys) GetDefaultUnit(name);
            foreach (var name in sections["Objects"].Keys) GetDefaultObject(name);
            foreach (var name in EncounterNames) GetEncounter(name);
            foreach (var name in tileTypes.Values) GetDefaultBuff(name);
        }

        public static GameDataController Load(string path)
        {
            return new GameDataController(File.ReadAllText(path));
        }

        public bool HasData(string id)
        {
            // Only tile type names and status effect names count, and null gives false.
            return id != null && (tileTypes.ContainsKey(id) || sections["StatusEffects"].ContainsKey(id));
        }

        /// <summary>
        /// A status effect by name, or the status effect that a tile type gives.
        /// </summary>
        public DataObject GetDefaultBuff(string id)
        {
            // Tile type names are checked first. A tile type "A" mapped to "B" returns status
            // effect "B", with Name "B", and a status effect sharing its name with a tile type
            // cannot be fetched directly.
            if (id != null && tileTypes.TryGetValue(id, out var status)) id = status;
            return Build(id, "StatusEffects", e => new DataObject(), (o, e) => Fill(o, e));
        }

        /// <summary>
        /// An interactable, or a gem recipe by its loot name.
        /// </summary>
        public DataObject GetDefaultObject(string id)
        {
            // Objects win over loot when a name is in both. Otherwise the lookup falls back to
            // loot, which gives null when neither holds it.
            return id != null && sections["Objects"].ContainsKey(id)
                ? Build(id, "Objects", e => new DataObject(), (o, e) => Fill(o, e))
                : GetDefaultLoot(id);
        }

        public AbilityData GetDefaultAbility(string id)
        {
            // isAbility lets a SummonedUnit attribute resolve to its unit. The AbilityData takes
            // the definition name as both Name and AbilityId, plus the attribute values, and does
            // not keep DisplayName.
            var bucket = Build(id, "Abilities", e => new DataObject(), (o, e) => Fill(o, e, true));
            return bucket == null ? null : new AbilityData { Name = bucket.Name, AbilityId = bucket.Name, Attributes = bucket.Attributes.Values.ToList() };
        }

        public LootItem GetDefaultLoot(string id)
        {
            // The Type property picks the subclass. An unknown type throws InvalidDataException,
            // and a missing Type makes GetProperty throw. An Item whose ability name is unknown
            // gets null AbilityData.
            return Build<LootItem>(id, "Loot", e => e.GetProperty("Type").GetString() switch
            {
                "Item" => new Item { AbilityData = GetDefaultAbility(Text(e, "AbilityData")) },
                "Rune" => new Rune { Effects = Read<List<CompositeEffectData>>(e, "Effects") },
                "Tome" => new Tome { Effects = Read<List<ValueModifier>>(e, "Effects") },
                "Gem" => new Gem
                {
                    AppliedEffects = Read<List<Gem.GemEffect>>(e, "AppliedEffects"),
                    AppliedStatusEffect = e.TryGetProperty("AppliedStatusEffect", out var s) ? Inflict(s) : null
                },
                "GoldLoot" => new GoldLoot(),
                "UpgradeLoot" => new UpgradeLoot(),
                "Artefact" => new Artefact(),
                var type => throw new InvalidDataException($"Loot {id} has an unknown type {type}")
            }, (l, e) =>
            {
                // A missing Rarity gives the enum's default value, and a missing SellPrice gives
                // 0.
                l.Rarity = Read<Rarity>(e, "Rarity");
                l.SellPrice = Read<int>(e, "SellPrice");
            });
        }

        public Domain.GameDesign.Battle.Obstacle GetDefaultObstacle(string id)
        {
            return Build(id, "Obstacles", e => new Domain.GameDesign.Battle.Obstacle
            {
                Destructible = Read<bool>(e, "Destructible"),
                Health = Read<int>(e, "Health"),
                Movable = Read<bool>(e, "Movable"),
                DisablesTile = Read<bool>(e, "DisablesTile"),
                IsUntargetable = Read<bool>(e, "IsUntargetable")
            }, (o, e) => Fill(o, e));
        }

        public Domain.GameDesign.Unit GetDefaultUnit(string id)
        {
            // Type "Hero" gives a Hero, and any other or missing type gives a Minion. An item name
            // that resolves to non-Item loot throws on the cast, while an unknown name leaves a
            // null entry.
            return Build<Domain.GameDesign.Unit>(id, "Units", e => Text(e, "Type") == "Hero"
                ? new Hero
                {
                    Level = Read<int>(e, "Level"),
                    Items = Names(e, "Items").Select(i => (Item)GetDefaultLoot(i)).ToList(),
                    Effects = Read<List<CompositeEffectData>>(e, "Effects") ?? new List<CompositeEffectData>()
                }
                : new Minion
                {
                    Loot = Read<LootDrop>(e, "Loot"),
                    StatusEffects = Names(e, "StatusEffects").Select(GetDefaultBuff).ToList()
                }, (u, e) =>
                {
                    Fill(u, e);
                    // Unknown ability or rune names leave null entries rather than throwing. A
                    // rune name that resolves to other loot throws on the cast.
                    u.Abilities = Names(e, "Abilities").Select(GetDefaultAbility).ToList();
                    u.AbilitiesAdvanced = Names(e, "AbilitiesAdvanced").Select(GetDefaultAbility).ToList();
                    u.ReactAbility = GetDefaultAbility(Text(e, "ReactAbility"));
                    u.ReactAbilityAdvanced = GetDefaultAbility(Text(e, "ReactAbilityAdvanced"));
                    u.Runes = Names(e, "Runes").Select(r => (Rune)GetDefaultLoot(r)).ToList();
                    u.RunesAdvanced = Names(e, "RunesAdvanced").Select(r => (Rune)GetDefaultLoot(r)).ToList();
                    // Units can move unless the definition sets IsMoveable to false.
                    u.IsMoveable = !e.TryGetProperty("IsMoveable", out var m) || m.GetBoolean();
                });
        }

        /// <summary>
        /// An encounter with its map. Tiles that the map does not list take its DefaultType.
        /// </summary>
        public BattleEncounter GetEncounter(string name)
        {
            // Returns null for a null or unknown encounter. Map is required and throws when it is
            // missing.
            if (name == null || !sections["Encounters"].TryGetValue(name, out var e)) return null;
            var m = e.GetProperty("Map");
            var map = new BattleMap
            {
                Name = Text(m, "Name") ?? name,
                DisplayName = Text(m, "DisplayName") ?? name,
                Width = Read<int>(m, "Width"),
                Length = Read<int>(m, "Length"),
                Tiles = Read<List<BattleMap.TileData>>(m, "Tiles") ?? new List<BattleMap.TileData>(),
                UnitSpawns = Read<List<BattleMap.SpawnData>>(m, "UnitSpawns") ?? new List<BattleMap.SpawnData>(),
                ObstacleSpawns = Read<List<BattleMap.SpawnData>>(m, "ObstacleSpawns") ?? new List<BattleMap.SpawnData>(),
                InteractableSpawns = Read<List<BattleMap.SpawnData>>(m, "InteractableSpawns") ?? new List<BattleMap.SpawnData>(),
                SelectedLayout = Read<BattleMap.Layout>(m, "Layout") ?? new BattleMap.Layout()
            };
            // Fills in the unlisted positions. With Width 2, Length 2 and only (0,0) listed, the
            // loop adds (0,1), (1,0) and (1,1), each with the DefaultType or "None".
            for (var x = 0; x < map.Width; x++)
                for (var y = 0; y < map.Length; y++)
                    if (!map.Tiles.Any(t => t.Position.X == x && t.Position.Y == y))
                        map.Tiles.Add(new BattleMap.TileData { Position = new BattleMap.Position { X = x, Y = y }, Types = new List<string> { Text(m, "DefaultType") ?? "None" } });
            // WinCondition is read as written, and takes its type's default when omitted.
            return new BattleEncounter { Name = name, Map = map, WinCondition = Read<WinCondition>(e, "WinCondition") };
        }

        /// <summary>
        /// The class name of the bonus objective an encounter names, or null.
        /// </summary>
        public string GetBonusObjective(string encounter)
        {
            // Returns the encounter's BonusObjective string as written, or null when the encounter
            // or the property is missing.
            return encounter != null && sections["Encounters"].TryGetValue(encounter, out var e) ? Text(e, "BonusObjective") : null;
        }

        private T Build<T>(string id, string section, Func<JsonElement, T> create, Action<T, JsonElement> fill) where T : DataObject
        {
            // The object's Name is the lookup id, which for a tile type redirect is the status
            // effect name. DisplayName falls back to that id, and the fill runs after both are
            // set.
            if (id == null || !sections[section].TryGetValue(id, out var e)) return null;
            var o = create(e);
            o.Name = id;
            o.DisplayName = Text(e, "DisplayName") ?? id;
            fill(o, e);
            return o;
        }

        /// <summary>
        /// Copies the definition's Attributes onto the object; names of status effects, summons and
        /// loot are resolved to their definitions.
        /// </summary>
        private void Fill(DataBucket o, JsonElement e, bool isAbility = false)
        {
            // A definition without Attributes keeps only its Name and DisplayName.
            if (!e.TryGetProperty("Attributes", out var attributes)) return;
            foreach (var a in attributes.EnumerateObject())
            {
                var v = a.Value;
                // SummonedUnit resolves only for abilities. Elsewhere it falls to Plain and stays
                // a name string. Unknown status effect, summon or obstacle names throw, while
                // unknown Loot names give null entries.
                object value = a.Name switch
                {
                    "AppliedStatusEffects" or "StatusEffectsSelf" => v.EnumerateArray().Select(Inflict).ToList(),
                    "Effects" => v.Deserialize<List<CompositeEffectData>>(Options),
                    "Loot" => v.EnumerateArray().Select(l => GetDefaultLoot(l.GetString())).ToList(),
                    "SummonedUnit" when isAbility => GetDefaultUnit(v.GetString()) ?? throw Missing(v),
                    "SummonedObstacle" => GetDefaultObstacle(v.GetString()) ?? throw Missing(v),
                    _ => Plain(v)
                };
                o.UpdateValue(a.Name, value);
            }
        }

        private StatusEffectInflict Inflict(JsonElement e)
        {
            // A missing or unknown StatusEffect name throws, and a missing InflictChance gives 0.
            return new StatusEffectInflict
            {
                StatusEffect = GetDefaultBuff(Text(e, "StatusEffect")) ?? throw Missing(e),
                InflictChance = Read<int>(e, "InflictChance")
            };
        }

        private static object Plain(JsonElement v)
        {
            switch (v.ValueKind)
            {
                // Values that fit Int32 become int and the others become double: 3 gives int 3,
                // while 2.5 and 3000000000 give doubles.
                case JsonValueKind.Number: return v.TryGetInt32(out var i) ? (object)i : v.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                // Arrays must hold strings, or GetString throws.
                case JsonValueKind.Array: return v.EnumerateArray().Select(s => s.GetString()).ToList();
                // Strings come back as themselves and JSON null as null. An object value makes
                // GetString throw.
                default: return v.GetString();
            }
        }

        private static T Read<T>(JsonElement e, string property)
        {
            // A missing property gives default(T), which is null for reference types and 0 or
            // false for value types.
            return e.TryGetProperty(property, out var p) ? p.Deserialize<T>(Options) : default;
        }

        private static string Text(JsonElement e, string property)
        {
            // The property must be a string or JSON null, or GetString throws.
            return e.TryGetProperty(property, out var p) ? p.GetString() : null;
        }

        private static List<string> Names(JsonElement e, string property)
        {
            // A missing list, or one set to JSON null, gives an empty list.
            return Read<List<string>>(e, property) ?? new List<string>();
        }

        private static Exception Missing(JsonElement reference)
        {
            // The message carries the raw JSON of the reference, for example a whole inflict
            // object, not just the name.
            return new InvalidDataException($"Unknown name in the game data: {reference}");
        }
    }
}
