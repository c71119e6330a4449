/*
 * Decides whether the client runs in debug or production mode and exposes flags derived from that
 * choice. The mode is resolved lazily on the first read of Current and cached; Refresh resolves it
 * again, records its origin in Source and logs it. Resolution prefers command-line switches, then
 * the config file's Mode, and otherwise defaults to production.
 */
using System;

namespace WorkstationAccessClient;

public static class AppMode
{
    /// <summary>
    /// Null until first resolved. Current fills it without setting Source, so Source is only filled
    /// by Refresh.
    /// </summary>
    private static ClientMode? _current;

    public static ClientMode Current => _current ??= Resolve(out _);

    /// <summary>
    /// Human-readable origin of the resolved mode (command line / config file /
    /// build default), for the startup log.
    /// </summary>
    public static string Source { get; private set; } = "";

    public static bool IsDebug => Current == ClientMode.Debug;
    public static bool IsProduction => Current == ClientMode.Production;
    public static bool SimulateDestructiveActions => IsDebug;

    /// <summary>
    /// Fixed diagnostic hotkeys: enabled only in debug mode, and only when the
    /// config allows them.
    /// </summary>
    public static bool SimulationHotkeysEnabled =>
        IsDebug && ClientConfig.Instance.AllowSimulationHotkeys;

    public static bool PirMonitorEnabled => false;

    public static string Label => IsDebug ? "DEBUG MODE" : "PRODUCTION";

    public static void Refresh()
    {
        _current = Resolve(out var source);
        Source = source;
        SimpleLog.Log($"[Mode] {_current} ({source})");
    }

    private static ClientMode Resolve(out string source)
    {
        var fromArgs = ReadCommandLineMode();
        if (fromArgs != null)
        {
            source = "--debug/--production";
            return ToMode(fromArgs);
        }

        var fromConfig = ClientConfig.NormalizeMode(ClientConfig.Instance.Mode);
        if (fromConfig.Length > 0)
        {
            source = "kiosk.config.json";
            return ToMode(fromConfig);
        }

        source = "Release build default";
        return ClientMode.Production;
    }

    private static string? ReadCommandLineMode()
    {
        string? mode = null;
        // Every argument is scanned and a later switch overrides an earlier one, so "--debug
        // --prod" yields Production.
        foreach (var arg in Environment.GetCommandLineArgs())
        {
            var value = arg.Trim();
            if (value.Equals("--debug", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("-debug", StringComparison.OrdinalIgnoreCase))
            {
                mode = "Debug";
            }
            else if (value.Equals("--production", StringComparison.OrdinalIgnoreCase) ||
                     value.Equals("--prod", StringComparison.OrdinalIgnoreCase) ||
                     value.Equals("-production", StringComparison.OrdinalIgnoreCase))
            {
                mode = "Production";
            }
            else if (value.StartsWith("--mode=", StringComparison.OrdinalIgnoreCase))
            {
                // Keeps the text after the seven-character prefix, so "--mode=debug" gives
                // "debug".
                mode = value[7..];
            }
        }

        // A value that normalizes to empty is dropped, so resolution falls through to the config
        // file.
        return mode != null && ClientConfig.NormalizeMode(mode).Length > 0 ? mode : null;
    }

    /// <summary>
    /// Any value whose normalized form is not "Debug" maps to Production.
    /// </summary>
    private static ClientMode ToMode(string? value)
        => ClientConfig.NormalizeMode(value) == "Debug" ? ClientMode.Debug : ClientMode.Production;
}
