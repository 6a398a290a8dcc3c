// The host's part (HOST.md "The example host"): starts the stand-in world, loads the upstream
// stand-in and the plugin through the stand-in chainloader, and turns typed commands into a
// player's input, frame by frame. Tests drive the same session.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using ValheimTunneling;

/// <summary>
/// Runs a scripted play session. The constructor sets the config path, clears plugins left from an
/// earlier session, starts a fresh world and player, loads the two plugins through the chainloader
/// and runs three frames. Execute splits each command line into words and turns it into key, mouse
/// or GUI input, camera aim, player moves, spawns or config changes, then runs frames so the game
/// reacts before the next command. Aim sets the camera at eye height above the player facing a
/// target, and clicks go to the screen centre, where the camera faces.
/// </summary>
public sealed class HostSession
{
    /// <summary>
    /// Parsing with the invariant culture keeps '.' as the decimal mark on any machine, so "wait
    /// 0.5" means the same everywhere.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public Player Player { get; private set; }

    public HostSession(string configPath)
    {
        Paths.ConfigPath = configPath;
        // Load skips any GUID already in PluginInfos, so without this clear a second session, as
        // tests build, would never create its plugins.
        Chainloader.Reset();
        Player = GameWorld.Start();
        Chainloader.Load(typeof(TunnelingPlugin), typeof(TunnelheimBuildingFix.Plugin));
        Frames(3);
    }

    public static void Frames(int n) { for (int i = 0; i < n; i++) Frame.Run(); }

    static float F(string s) => float.Parse(s, Inv);

    // The ground (topmost terrain or voxel surface) at x,z.
    public static Vector3 Ground(float x, float z) => GameWorld.Ground(x, z);

    public void Aim(Vector3 point)
    {
        var camera = Camera.main;
        // 1.7 units over the player's position serves as eye height; LookAt then turns the camera
        // so the screen centre faces the point.
        camera.transform.position = Player.transform.position + Vector3.up * 1.7f;
        camera.transform.LookAt(point);
    }

    static Vector2 Centre => new Vector2(Screen.width * .5f, Screen.height * .5f);

    /// <summary>Runs one command line; returns false for quit.</summary>
    public bool Execute(string line)
    {
        var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith("#")) return true;
        // Everything after the command word with inner spaces kept, so "click Save all" queues the
        // label "Save all" and chat text keeps all its words.
        string rest = line.Trim().Substring(a[0].Length).Trim();
        switch (a[0])
        {
            case "quit": return false;
            case "frame": Frames(a.Length > 1 ? int.Parse(a[1]) : 1); break;
            // Seconds become frames at 60 a second, rounded: wait 0.5 runs 30 frames, wait 1.25
            // runs 75.
            case "wait": Frames((int)Math.Round(F(a[1]) * 60)); break;
            // A key still down from the last command is released first, so this press goes down in the next frame.
            case "key": if (Input.GetKey(Key(a[1]))) Frames(1); Input.Press(Key(a[1])); Frames(1); break;
            case "hold": Input.Hold(Key(a[1])); Frames(1); break;
            case "release": Input.Release(Key(a[1])); Frames(1); break;
            case "click": GUI.QueueClick(rest); Frames(1); break;
            case "slider": GUI.QueueSlider(int.Parse(a[1]), F(a[2])); Frames(1); break;
            case "screen": foreach (var s in GUI.Screen) System.Console.WriteLine("  " + s); break;
            case "aim": Aim(Ground(F(a[1]), F(a[2]))); Frames(1); break;
            case "lmb": Input.Click(0, Centre); Frames(2); break;
            case "rmb": Input.Click(1, Centre); Frames(2); break;
            case "move": Player.transform.position = Ground(F(a[1]), F(a[2])); Frames(1); break;
            case "equip": Equip(a[1]); Frames(1); break;
            // A third number is a height: the swing then aims at that point above or below the
            // ground instead of at the ground itself.
            case "swing": Swing(F(a[1]), F(a[2]), a.Length > 3 ? F(a[3]) : null); break;
            case "place": Place(a[1], F(a[2]), F(a[3])); break;
            case "chat": Chat.instance.SendText(rest); Frames(1); break;
            case "spawn": var spawned = ZNetScene.instance.SpawnPrefab(a[1], Ground(F(a[2]), F(a[3]))); System.Console.WriteLine(spawned != null ? "Spawned " + spawned.name : "Unknown prefab " + a[1]); Frames(1); break;
            case "height": Height(F(a[1]), F(a[2])); break;
            // The last two words are key and value and all words between are the section, so
            // "config Dig Settings Radius 3" sets Radius in section "Dig Settings"; a value cannot
            // hold spaces.
            case "config": Config(string.Join(" ", a.Skip(1).Take(a.Length - 3)), a[a.Length - 2], a[a.Length - 1]); Frames(1); break;
            default: System.Console.WriteLine("Unknown command: " + a[0]); break;
        }
        return true;
    }

    // A press made while the key is still down from the last frame waits a frame (Input.Press).
    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    void Equip(string name)
    {
        // Takes the first inventory item whose drop prefab has exactly this name; no match throws
        // ArgumentException, which leaves Execute.
        var item = Player.GetInventory().FirstOrDefault(i => i.m_dropPrefab.name == name) ?? throw new ArgumentException("No item " + name);
        Player.EquipItem(item);
    }

    void Swing(float x, float z, float? y)
    {
        var ground = Ground(x, z);
        var target = y.HasValue ? new Vector3(x, y.Value, z) : ground;
        Aim(target);
        // Only a swing with a height sets m_strikePoint; a swing without one leaves whatever an
        // earlier swing stored there.
        if (y.HasValue) Player.m_strikePoint = target;
        Input.Click(0, Centre); Frames(2);
    }

    void Place(string piece, float x, float z)
    {
        Player.SetSelectedPiece(piece);
        Aim(Ground(x, z));
        Frames(1);
        var before = Describe();
        Input.Click(0, Centre); Frames(1);
        var ghost = Player.m_placementGhost;
        System.Console.WriteLine("Place " + piece + ": ghost at " + (ghost != null ? ghost.transform.position.ToString() : "none") +
            ", status " + Player.GetPlacementStatus() + ", spent: " + Spent(before, Describe()));
        Frames(1);
    }

    (float stamina, float durability) Describe() => (Player.m_stamina, Player.GetRightItem()?.m_durability ?? 0f);
    /// <summary>
    /// Equal readings print "nothing"; otherwise each difference is before minus after, so stamina
    /// 50 to 44 and durability 200 to 199 print "stamina 6.0, durability 1.0".
    /// </summary>
    static string Spent((float stamina, float durability) a, (float stamina, float durability) b) =>
        a == b ? "nothing" : "stamina " + (a.stamina - b.stamina).ToString("F1", Inv) + ", durability " + (a.durability - b.durability).ToString("F1", Inv);

    static void Height(float x, float z)
    {
        var map = Heightmap.FindHeightmap(new Vector3(x, 0, z));
        var probe = new Vector3(x, 0, z);
        bool top = VoxelWorld.TryTopSurface(probe, out var surface, out _);
        bool dug = top && VoxelWorld.IsDugSpace(surface + Vector3.up * .1f);
        System.Console.WriteLine("height " + x.ToString(Inv) + " " + z.ToString(Inv) + ": heightmap " + (map != null ? map.GetHeight(x, z).ToString("F2", Inv) : "none") +
            ", top " + (top ? surface.y.ToString("F2", Inv) : "none") + ", voxel " + (VoxelWorld.IsVoxelColumnAt(x, z) ? "yes" : "no") + ", dug " + (dug ? "yes" : "no"));
    }

    static void Config(string section, string key, string value)
    {
        // The first loaded plugin that has this section and key takes the value; a value that does
        // not parse throws out of SetSerializedValue before anything is printed.
        foreach (var info in Chainloader.PluginInfos.Values)
            if (info.Instance.Config.TryGetEntry(section, key, out var entry)) { entry.SetSerializedValue(value); System.Console.WriteLine("Config " + section + "/" + key + " = " + entry.BoxedValue); return; }
        System.Console.WriteLine("No config entry " + section + "/" + key);
    }
}
