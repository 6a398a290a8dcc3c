// Stand-in for the game: chat and console commands (Terminal, Chat), UI-visibility checks, camera, cursor and key input.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GuiInputField : MonoBehaviour { }

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;
        // A new command registers itself under its (lower-case) name.
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            m_action = action;
            commands[command.ToLower()] = this;
        }
        public void RunAction(ConsoleEventArgs args) { m_action?.Invoke(args); }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public GuiInputField m_input;

    // Rebuilds the registry; the stand-in game has no commands of its own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        commands.Clear();
    }

    public virtual void AddString(string text) { System.Console.WriteLine("Chat: " + text); }
}

public class Chat : Terminal
{
    public static Chat instance;
    private void Awake()
    {
        instance = this;
        var field = new GameObject("Chat input");
        field.transform.SetParent(transform, false);
        m_input = field.AddComponent<GuiInputField>();
        field.SetActive(false);
        InitTerminal();
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    // The chat has focus while its input field is open.
    public bool HasFocus() { return m_input != null && m_input.gameObject.activeInHierarchy; }

    // The player types text and submits it: "/name args" runs that command with this chat as its context.
    public void SendText(string text)
    {
        m_input.gameObject.SetActive(true);
        try
        {
            if (!text.StartsWith("/")) { AddString("Player: " + text); return; }
            var args = new ConsoleEventArgs(text.Substring(1), this);
            if (args.Length == 0) return;
            if (commands.TryGetValue(args[0].ToLower(), out var command)) command.RunAction(args);
            else AddString("Unknown command: " + args[0]);
        }
        finally { if (m_input != null) { m_input.gameObject.SetActive(false); } }
    }
}

public static class Console { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class Menu { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class TextInput { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class InventoryGui { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class StoreGui { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class Minimap { public static bool m_open; public static bool IsOpen() { return m_open; } }

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return Input.GetKeyDown(key); }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static void Show() { }
}

// Follows the local player: the camera sits at the player's eye; the host turns it.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private Camera m_camera;
    private void Awake() { instance = this; m_camera = GetComponent<Camera>(); }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() { UpdateMouseCapture(); UpdateCamera(1f / 60f); }

    // In play the cursor is locked and hidden; any open menu frees it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool ui = Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen() || (Chat.instance != null && Chat.instance.HasFocus());
        ZCursor.LockState = ui ? CursorLockMode.None : CursorLockMode.Locked;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        var player = Player.m_localPlayer;
        if (player == null || m_camera == null) return;
        m_camera.transform.position = player.GetEyePoint();
    }
}
