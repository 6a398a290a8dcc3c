/*
 * Adds a chat command that opens the route planner. Install patches Terminal.InitTerminal with
 * Register as a postfix and also calls Register right away, so the command is registered again
 * whenever the terminal rebuilds its commands.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TunnelheimBuildingFix;

internal static class PlannerChatCommand
{
    private static Terminal.ConsoleCommand? own;
    private static ManualLogSource? log;
    internal const string Name="thcompanion";
    internal static void Install(BaseUnityPlugin plugin,Harmony harmony)
    {
        log=BepInEx.Logging.Logger.CreateLogSource("Companion Chat");
        harmony.Patch(AccessTools.Method(typeof(Terminal),"InitTerminal")??throw new Exception("Native terminal initialization contract missing"),postfix:new(typeof(PlannerChatCommand),nameof(Register)));
        Register();
    }
    private static void Register()
    {
        if(AccessTools.Field(typeof(Terminal),"commands")?.GetValue(null) is not System.Collections.Generic.Dictionary<string,Terminal.ConsoleCommand> commands){log?.LogWarning("Native command registry unavailable; use F7 for planner.");return;}
        // An existing entry is never replaced. If the entry is this class's own command, nothing
        // more is needed, and if it belongs to another command, only a warning is logged.
        if(commands.TryGetValue(Name,out Terminal.ConsoleCommand? existing)){if(!ReferenceEquals(existing,own))log?.LogWarning("/thcompanion already belongs to another command; not overwritten. F7 remains available.");return;}
        // The handler accepts exactly one argument, the command word itself, and only from in-game
        // chat. It echoes whatever RoutePlanner.RequestFromChat returns.
        own=new Terminal.ConsoleCommand(Name,"Open Tunnelheim Companion planner locally; does not enable excavation or start a job.",args=>{if(args.Length!=1){args.Context?.AddString("Usage: /thcompanion (in chat)");return;}if(args.Context is not Chat chat){args.Context?.AddString("Use /thcompanion in in-game chat.");return;}args.Context.AddString(RoutePlanner.RequestFromChat(chat));});
    }
}
