// Stand-in for the game: its types that the plug-in meets, and its own prefab assets for Europe (the
// plainest set: a few building types, their visuals, a unit with its ragdoll, the ship and the tech tree).
// GameData.Load plays the game's loading; ModCore hears of it as it does in the game.
using DiceKingdoms.Interface;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace DiceKingdoms.Interface
{
    public enum Civilization { EUROPE, MIDDLE_EAST, VIKING, ANCIENT, MAYA }
}

namespace DiceKingdoms.Game
{
    public class Unit : MonoBehaviour
    {
        public enum Type { SWORDSMAN, ARCHER, KNIGHT }
    }

    public sealed class BuildingType : ScriptableObject { }

    public sealed class BuildingTypes : ScriptableObject
    {
        public BuildingType[] Types = Array.Empty<BuildingType>();
    }

    public sealed class BuildingVisual : MonoBehaviour
    {
        public Il2CppReferenceArray<Sprite> icons;
    }

    public sealed class UnitVisual : MonoBehaviour
    {
        public Il2CppReferenceArray<Sprite> icons;
    }

    public sealed class ShipVisual : MonoBehaviour { }

    public sealed class Ragdoll : MonoBehaviour { }

    public sealed class ReplaceWithRagdoll : MonoBehaviour
    {
        public Ragdoll ragdollPrefab;
    }

    public sealed class TechTree : ScriptableObject
    {
        [Serializable]
        public sealed class Tech
        {
            public string name;
            public int column, row;
        }

        public Civilization civilization;
        public Tech[] techs = Array.Empty<Tech>();
    }

    /// <summary>Which visual each civilization shows.</summary>
    public sealed class SkinRegistry : ScriptableObject
    {
        internal readonly Dictionary<(Civilization, BuildingType), BuildingVisual> Buildings = new();
        internal readonly Dictionary<(Civilization, Unit.Type), UnitVisual> Units = new();
        internal readonly Dictionary<Civilization, ShipVisual> Ships = new();
    }

    /// <summary>The visuals of one civilization; null where it has none.</summary>
    public sealed class PlayerSkins
    {
        private readonly Civilization civ;
        private readonly SkinRegistry registry;

        public PlayerSkins(Civilization civ, SkinRegistry registry) { this.civ = civ; this.registry = registry; }

        public BuildingVisual GetBuildingVisualPrefab(BuildingType type) => registry.Buildings.GetValueOrDefault((civ, type));
        public UnitVisual GetUnitVisualPrefab(Unit.Type type) => registry.Units.GetValueOrDefault((civ, type));
        public ShipVisual GetShipVisualPrefab() => registry.Ships.GetValueOrDefault(civ);
    }

    /// <summary>The game's loading of its data.</summary>
    public static class GameData
    {
        private static bool loaded;

        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            var registry = new SkinRegistry { name = "Skin Registry" };
            var barracks = new BuildingType { name = "Barracks" };
            var training = new BuildingType { name = "Training Ground" };
            var mill = new BuildingType { name = "Mill" };
            new BuildingTypes { name = "Building Types", Types = new[] { barracks, training, mill } };

            var b = Prefab("Barracks Europe").AddComponent<BuildingVisual>();
            b.icons = Icons("icon-barracks-europe-1", "icon-barracks-europe-2");
            Part(b.transform, "Body", "barracks-europe-mesh_LOD0", "Wood", "Colored-Paper", "Windy-Crops");
            Part(b.transform, "Body Viking", "barracks-viking-mesh_LOD0", "Wood");
            var wing = new GameObject("Wing").transform;
            wing.SetParent(b.transform, false);
            wing.localPosition = new Vector3(2, 0, 1);
            wing.localRotation = Quaternion.Euler(0, 90, 0);
            wing.localScale = new Vector3(0.5f, 0.5f, 0.5f);
            Part(wing, "Door", "barracks-europe-door-mesh_LOD0", "Wood");
            Part(b.transform, "flag-big", "flag-mesh_LOD0", "Cloth").localPosition = new Vector3(0, 3, 0);
            new GameObject("Spawn").transform.SetParent(b.transform, false);
            registry.Buildings[(Civilization.EUROPE, barracks)] = b;
            registry.Buildings[(Civilization.EUROPE, training)] = b;

            var m = Prefab("Mill Europe").AddComponent<BuildingVisual>();
            m.icons = Icons("icon-mill-europe-1");
            Part(m.transform, "Body", "mill-europe-mesh_LOD0", "Wood");
            registry.Buildings[(Civilization.EUROPE, mill)] = m;

            var ragdoll = Prefab("knight-ragdoll-europe").AddComponent<Ragdoll>();
            Skinned(ragdoll.transform);
            var u = Prefab("Knight Europe").AddComponent<UnitVisual>();
            u.icons = Icons("icon-knight-europe-1", "icon-knight-europe-2");
            u.gameObject.AddComponent<ReplaceWithRagdoll>().ragdollPrefab = ragdoll;
            Skinned(u.transform);
            registry.Units[(Civilization.EUROPE, Unit.Type.KNIGHT)] = u;

            var ship = Prefab("Ship Europe").AddComponent<ShipVisual>();
            Part(ship.transform, "Hull", "ship-europe-mesh_LOD0", "Wood");
            registry.Ships[Civilization.EUROPE] = ship;

            new TechTree
            {
                name = "Tech Tree Europe", civilization = Civilization.EUROPE,
                techs = new[] { Tech("Farming", 0, 0), Tech("Sailing", 0, 1), Tech("Masonry", 1, 0), Tech("Archery", 1, 1), Tech("Chivalry", 2, 1) }
            };
            DiceModders.ModCore.ModCore.Civilizations.GameDataLoaded();
        }

        private static GameObject Prefab(string name) => new(name) { ownScene = default };

        private static Transform Part(Transform parent, string name, string mesh, params string[] materials)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = mesh };
            go.AddComponent<MeshRenderer>().sharedMaterials = materials.Select(n => new Material(n)).ToArray();
            return go.transform;
        }

        /// <summary>An armature Hips, Spine, Head and a body whose renderer lists them as Spine, Head, Hips.</summary>
        private static void Skinned(Transform root)
        {
            var hips = new GameObject("Hips").transform;
            var spine = new GameObject("Spine").transform;
            var head = new GameObject("Head").transform;
            hips.SetParent(root, false);
            spine.SetParent(hips, false);
            head.SetParent(spine, false);
            spine.localPosition = new Vector3(0, 1, 0);
            head.localPosition = new Vector3(0, 0.5f, 0);
            var body = new GameObject("Body");
            body.transform.SetParent(root, false);
            var r = body.AddComponent<SkinnedMeshRenderer>();
            r.bones = new[] { spine, head, hips };
            r.sharedMesh = new Mesh { name = "knight-europe-mesh_LOD0", bindposes = new[] { Matrix4x4.identity, Matrix4x4.identity, Matrix4x4.identity } };
        }

        private static Il2CppReferenceArray<Sprite> Icons(params string[] names)
            => new(names.Select(n => { var s = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)); s.name = n; return s; }).ToArray());

        private static TechTree.Tech Tech(string name, int column, int row) => new() { name = name, column = column, row = row };
    }
}
