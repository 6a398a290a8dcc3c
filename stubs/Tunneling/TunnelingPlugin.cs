// Stand-in for the upstream tunneling plugin: the plugin class (keys, Update, Harmony patches of the game).
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimTunneling
{
    [BepInPlugin(Id, "Tunneling", "1.0.0")]
    public sealed class TunnelingPlugin : BaseUnityPlugin
    {
        public const string Id = "sam.valheim.tunneling";
        internal static TunnelingPlugin Instance;
        private ConfigEntry<KeyCode> _squareDigKey, _undoKey, _digStraightKey;
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            _squareDigKey = Config.Bind("Keys", "SquareDigKey", KeyCode.F7, "Toggles square digging.");
            _undoKey = Config.Bind("Keys", "UndoKey", KeyCode.F6, "Undoes the last dig or terrain edit.");
            _digStraightKey = Config.Bind("Keys", "DigStraightKey", KeyCode.F8, "Toggles digging straight (level) into walls.");
            VoxelWorld.Reset();
            Heightmap.ExcludeCollision = VoxelWorld.IsVoxelColumnAt;
            _harmony = new Harmony(Id);
            _harmony.UnpatchAll(Id);
            _harmony.Patch(AccessTools.Method(typeof(Attack), nameof(Attack.SpawnOnHitTerrain)), prefix: new HarmonyMethod(typeof(PickaxeDigPatch), nameof(PickaxeDigPatch.Prefix)));
            _harmony.Patch(AccessTools.Method(typeof(TerrainOp), "Awake"), prefix: new HarmonyMethod(typeof(TerrainOpPatch), nameof(TerrainOpPatch.Prefix)));
            Logger.LogInfo("Tunneling 1.0.0 loaded: pickaxe digs voxels; square dig " + _squareDigKey.Value + ", undo " + _undoKey.Value + ", dig straight " + _digStraightKey.Value + ".");
        }

        private void OnDestroy()
        {
            if (Instance != this) return;
            _harmony?.UnpatchAll(Id);
            Heightmap.ExcludeCollision = null;
            Instance = null;
        }

        public static bool IsTyping() => (Chat.instance != null && Chat.instance.HasFocus()) || global::Console.IsVisible();

        public static bool ModifierHeld() => Input.GetKey(KeyCode.LeftControl);

        static bool Pressed(ConfigEntry<KeyCode> key) => key.Value != KeyCode.None && Input.GetKeyDown(key.Value);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!IsTyping() && !ModifierHeld())
            {
                if (Pressed(_squareDigKey)) { VoxelWorld.SquareDig = !VoxelWorld.SquareDig; Logger.LogInfo("Square dig " + (VoxelWorld.SquareDig ? "ON" : "OFF")); }
                if (Pressed(_undoKey))
                {
                    string label = VoxelWorld.UndoLast();
                    Logger.LogInfo(label == null ? "Nothing to undo" : "Undid " + label);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, label == null ? "Nothing to undo" : "Undid " + label);
                }
                if (Pressed(_digStraightKey)) { VoxelWorld.DigStraight = !VoxelWorld.DigStraight; Logger.LogInfo("Dig straight " + (VoxelWorld.DigStraight ? "ON" : "OFF")); }
            }
            VoxelWorld.BuildQueued();
        }
    }

    public static class PickaxeDigPatch
    {
        // A pickaxe strike on terrain digs voxels instead of spawning the native lowering op.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(Vector3 hitPoint, GameObject prefab, Character character, ItemDrop.ItemData weapon, ref GameObject __result)
        {
            if (weapon == null || prefab == null || character == null || weapon.m_shared.m_damages.m_pickaxe <= 0f) return true;
            TerrainOp op = prefab.GetComponentInChildren<TerrainOp>(true);
            if (op == null) return true;
            Vector3 dir = hitPoint - character.transform.position;
            VoxelWorld.Dig(character, hitPoint, dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down, op, weapon);
            __result = null;
            return false;
        }
    }

    internal static class TerrainOpPatch
    {
        internal static bool Prefix(TerrainOp __instance)
        {
            if (!VoxelWorld.OnTerrainOp(__instance)) return true;
            Object.Destroy(__instance.gameObject);
            return false;
        }
    }
}
