// Stand-in for the ModCore mod library, a small working replacement: its registries keep what a plug-in
// hands them and let the host read it back; the looks switch, texts, build orders, disk cache and prefab
// copies do their work. IconRenderer is a renderer and stays plain: blank pictures at the size asked.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx.Configuration;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using UnityEngine;

namespace DiceModders.ModCore
{
    public readonly record struct Chance(int Times, int OutOf);

    /// <summary>Figures that replace a unit's defaults; null leaves the default.</summary>
    public sealed class UnitStatChange
    {
        public int? AttackPeriod, AttackDelay, AggroDistance, Range;
        public Chance? Parry, BlockArrow, MissChance;
    }

    /// <summary>Texts by key, then by language.</summary>
    public sealed class TextSet
    {
        public readonly Dictionary<string, Dictionary<string, string>> Entries = new();

        public bool Has(string key) => Entries.ContainsKey(key);

        /// <summary>The text in that language, else in English, else the key.</summary>
        public string Get(string key, string language)
            => Entries.TryGetValue(key, out var t) ? t.GetValueOrDefault(language) ?? t.GetValueOrDefault("en") ?? key : key;
    }

    /// <summary>What a civilization shows: copies of visuals and map colours, on while Enabled.</summary>
    public sealed class CivilizationSkins
    {
        public CivilizationSkins(int id) => Id = id;

        public int Id { get; }
        public bool Enabled { get; internal set; } = true;
        public readonly Dictionary<string, BuildingVisual> Buildings = new();
        public readonly Dictionary<int, UnitVisual> Units = new();
        public ShipVisual ShipVisual { get; private set; }
        public readonly List<(int X, int Y, Color Colour)> Ground = new(), Nature = new(), Hills = new();

        public void GroundColour(int x, int y, Color colour) => Ground.Add((x, y, colour));
        public void NatureColour(int x, int y, Color colour) => Nature.Add((x, y, colour));
        public void HillColour(int x, int y, Color colour) => Hills.Add((x, y, colour));
        public void Building(string type, BuildingVisual visual) => Buildings[type] = visual;
        public void Unit(int type, UnitVisual visual) => Units[type] = visual;
        public void Ship(ShipVisual visual) => ShipVisual = visual;
    }

    public sealed class ModCivilization
    {
        internal ModCivilization(int id, string key, string name, int looksLike, Func<TechTree> tree)
        {
            Id = id; Key = key; Name = name; LooksLike = looksLike; Tree = tree;
            Skins = new CivilizationSkins(id);
        }

        public int Id { get; }
        public string Key { get; }
        public string Name { get; }
        public int LooksLike { get; }
        public CivilizationSkins Skins { get; }
        internal Func<TechTree> Tree { get; }
        public readonly Dictionary<Unit.Type, UnitStatChange> Stats = new();
        public readonly List<(string Name, string[] Steps)> BuildOrders = new();
        public TextSet Texts { get; internal set; }
    }

    /// <summary>A choice the players make before a match; off until a player turns it on.</summary>
    public sealed class PlayerOption
    {
        internal PlayerOption(string key, string name, string description, int civ, Func<TechTree> tree)
        {
            Key = key; Name = name; Description = description; Civ = civ; Tree = tree;
        }

        public string Key { get; }
        public string Name { get; }
        public string Description { get; }
        public int Civ { get; }
        internal Func<TechTree> Tree { get; }
        public bool On { get; set; }
    }

    public static class ModCore
    {
        public static class Civilizations
        {
            public static readonly List<ModCivilization> Added = new();
            public static readonly Dictionary<int, CivilizationSkins> Reskins = new();
            public static readonly List<PlayerOption> Options = new();
            private static readonly List<Action> whenLoaded = new();
            private static bool loaded;

            /// <summary>A civilization of its own, with the next free id past the game's own.</summary>
            public static ModCivilization Add(string key, string name, Func<TechTree> tree, int looksLike)
            {
                var id = Math.Max(Enum.GetValues<Civilization>().Length, Added.Count == 0 ? 0 : Added.Max(c => c.Id) + 1);
                var civ = new ModCivilization(id, key, name, looksLike, tree);
                Added.Add(civ);
                return civ;
            }

            /// <summary>The skins that restyle one of the game's civilizations.</summary>
            public static CivilizationSkins Reskin(int id)
            {
                if (!Reskins.TryGetValue(id, out var skins)) Reskins[id] = skins = new CivilizationSkins(id);
                return skins;
            }

            public static void ReplaceTree(int id, Func<TechTree> tree, string key, string name, string description)
                => Options.Add(new PlayerOption(key, name, description, id, tree));

            /// <summary>A bool setting, on by default, that the skins follow at once.</summary>
            public static void AddLooksSwitch(ConfigFile config, CivilizationSkins skins, string section, string key, string description)
            {
                var entry = config.Bind(section, key, true, description);
                skins.Enabled = entry.Value;
                entry.SettingChanged += (_, _) => skins.Enabled = entry.Value;
            }

            /// <summary>Lines "name: building, building, ..."; blank lines and lines starting with # are skipped.</summary>
            public static int AddBuildOrders(int civ, string text)
            {
                var orders = Find(civ).BuildOrders;
                var count = 0;
                var lines = text.Split('\n');
                for (var i = 0; i < lines.Length; i++)
                {
                    var line = lines[i].Trim();
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    var colon = line.IndexOf(':');
                    var steps = colon < 0 ? Array.Empty<string>() : line[(colon + 1)..].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                    if (colon <= 0 || steps.Length == 0) throw new FormatException($"build order line {i + 1}: \"{line}\" is not \"name: building, building\"");
                    orders.Add((line[..colon].Trim(), steps));
                    count++;
                }
                return count;
            }

            public static void SetTexts(int civ, TextSet texts) => Find(civ).Texts = texts;

            /// <summary>Runs once the game's data is loaded; at once when it already is.</summary>
            public static void WhenGameDataLoaded(Action action)
            {
                if (loaded) action();
                else whenLoaded.Add(action);
            }

            internal static void GameDataLoaded()
            {
                loaded = true;
                foreach (var a in whenLoaded) a();
                whenLoaded.Clear();
            }

            /// <summary>What the game gets when a match asks for a civilization's tree: a civilization's own, or
            /// for one of the game's the replacement of an option that is on; otherwise the game's own.</summary>
            public static TechTree TreeFor(int civ)
            {
                var mod = Added.Find(c => c.Id == civ);
                var tree = mod != null ? mod.Tree?.Invoke() : Options.Find(o => o.Civ == civ && o.On)?.Tree();
                var look = mod?.LooksLike ?? civ;
                return tree ?? Resources.FindObjectsOfTypeAll<TechTree>().FirstOrDefault(t => (int)t.civilization == look);
            }

            private static ModCivilization Find(int civ) => Added.Find(c => c.Id == civ) ?? throw new ArgumentException($"no civilization {civ} was added");
        }

        public static class Texts
        {
            /// <summary>The section of a file built into the calling assembly: { "key": { "en": "text" } }.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static TextSet Load(string file, string section)
            {
                var assembly = Assembly.GetCallingAssembly();
                using var s = assembly.GetManifestResourceStream(file) ?? throw new FileNotFoundException($"{file} is not built into {assembly.GetName().Name}");
                using var doc = JsonDocument.Parse(s, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                var set = new TextSet();
                if (doc.RootElement.TryGetProperty(section, out var texts))
                    foreach (var key in texts.EnumerateObject())
                        set.Entries[key.Name] = key.Value.EnumerateObject().ToDictionary(l => l.Name, l => l.Value.GetString());
                return set;
            }
        }

        public static class Units
        {
            public static void SetCivilizationDefaults(ModCivilization civ, Unit.Type unit, UnitStatChange change) => civ.Stats[unit] = change;
        }
    }
}

namespace DiceModders.ModCore.Tools
{
    /// <summary>Files kept under one cache folder.</summary>
    public static class DiskCache
    {
        public static string Root { get; } = Path.Combine(AppContext.BaseDirectory, "cache");
        private static readonly Dictionary<string, byte[]> Prefetched = new();

        public static string PathFor(string folder, string name) => Path.Combine(Root, folder, name);

        public static string[] FilesOf(string folder)
        {
            var dir = Path.Combine(Root, folder);
            return Directory.Exists(dir) ? Directory.GetFiles(dir) : Array.Empty<string>();
        }

        /// <summary>Reads the files ahead; each is then handed out once.</summary>
        public static void Prefetch(IEnumerable<string> files)
        {
            foreach (var f in files) Prefetched[f] = File.ReadAllBytes(f);
        }

        public static byte[] ReadAllBytes(string path) => Prefetched.Remove(path, out var bytes) ? bytes : File.ReadAllBytes(path);
    }

    public static class TextureCache
    {
        /// <summary>The textures asked for ahead; the stand-in stores no images, so it notes the names.</summary>
        public static readonly HashSet<string> Prefetched = new();

        public static void Prefetch(string name) => Prefetched.Add(name);
    }

    public static class Prefabs
    {
        /// <summary>A copy that stays a prefab asset, out of the scene and kept loaded.</summary>
        public static T Copy<T>(T prefab) where T : Component
        {
            var copy = UnityEngine.Object.Instantiate(prefab);
            copy.gameObject.ownScene = default;
            copy.gameObject.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return copy;
        }
    }

    public enum IconView { Building, Unit }

    public static class IconRenderer
    {
        private const int PlayerColourCount = 4;
        private static readonly Dictionary<string, string> Keys = new();

        /// <summary>One picture per player colour at the size asked; the stand-in renders them blank.</summary>
        public static void PlayerColours(string cacheName, GameObject go, IconView view, int width, int height, Action<Sprite[]> done)
        {
            Keys[cacheName] = $"{cacheName}|{view}|{width}x{height}";
            var sprites = new Sprite[PlayerColourCount];
            for (var i = 0; i < sprites.Length; i++)
                sprites[i] = Sprite.Create(new Texture2D(width, height), new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
            done(sprites);
        }

        public static string CacheKey(string cacheName) => Keys.GetValueOrDefault(cacheName, cacheName);
    }

    public static class Sprites
    {
        public static Texture2D ReadableCopy(Sprite sprite) => new((int)sprite.rect.width, (int)sprite.rect.height) { name = sprite.name };
    }

    public static class TextSprites
    {
        public sealed record Entry(string Name, string Like, Func<Texture2D> Picture);

        /// <summary>Each sheet's pictures by name: the game's picture each is laid out like, and its pixels.</summary>
        public static readonly Dictionary<string, Dictionary<string, (string Like, Texture2D Picture)>> Sheets = new();
        /// <summary>The hash names the sheet's cached build, which the stand-in does not keep.</summary>
        public static int AddLike(string sheet, List<Entry> entries, string hash)
        {
            if (!Sheets.TryGetValue(sheet, out var pictures)) Sheets[sheet] = pictures = new();
            foreach (var e in entries) pictures[e.Name] = (e.Like, e.Picture());
            return entries.Count;
        }
    }

    /// <summary>Turns and bobs its object about its place.</summary>
    public sealed class Motion : MonoBehaviour
    {
        public float Spin, Bob, Period;

        public static Motion Add(GameObject go, float spin, float bob, float period)
        {
            var m = go.GetComponent<Motion>() ?? go.AddComponent<Motion>();
            m.Spin = spin; m.Bob = bob; m.Period = period;
            return m;
        }
    }
}
