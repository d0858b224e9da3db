/*
 * Decides, inside a save-world hook, whether each non-sync save runs, and tags every allowed save
 * as a fast save, short backup, long backup, or manual/shutdown save. Saves are skipped while no
 * players are online, except for one final save after the last player leaves. A second hook on the
 * broadcast of on-screen messages reads the same shared save type and backup timestamps to hide,
 * relabel or pass through save-related banners. Awake must run first: it binds every config entry,
 * resolves the backup intervals from the launch arguments, and then applies the Harmony patches
 * that read them.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using BepInEx.Logging;

namespace ServerEmptyStopSave
{
    [BepInPlugin("velbebex.serveremptystopsave", "ServerEmptyStopSave", "1.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake, so Log can only be called once Awake has run.
        /// </summary>
        private static ManualLogSource ModLog;

        // Track the reason for the current save cycle
        private enum SaveType
        {
            None,
            FastSave,
            ShortBackup,
            LongBackup,
            ManualOrShutdown
        }
        /// <summary>
        /// Set by PrefixSaveWorld and cleared by PostfixSaveWorld, so it is not None only around a
        /// SaveWorld call; PrefixMessageAll relies on that to tell save banners from countdowns.
        /// </summary>
        private static SaveType currentSaveType = SaveType.None;
        /// <summary>
        /// Set by every save made with players online and cleared by the first save attempt on an
        /// empty server, which allows exactly one save after the last player leaves.
        /// </summary>
        private static bool pendingFinalSave = false;
        /// <summary>
        /// Both timestamps start at class load, so the first short backup is taken no sooner than
        /// one full short interval after startup.
        /// </summary>
        private static DateTime lastShortBackup = DateTime.UtcNow;
        private static DateTime lastLongBackup = DateTime.UtcNow;

        // Interval values resolved from the command line (or config fallback)
        private static int effectiveShortInterval = 900;
        private static int effectiveLongInterval = 7200;

        // ----- CONFIGURATION -----
        private static ConfigEntry<bool> configEnableLogging;
        private static ConfigEntry<bool> configLogBlockedMessages;
        private static ConfigEntry<bool> configMuteAllSaveMessages;
        private static ConfigEntry<bool> configHideFastSave;
        private static ConfigEntry<bool> configShowShortBackup;
        private static ConfigEntry<bool> configShowLongBackup;
        private static ConfigEntry<bool> configShowManualSave;

        // Timers and Fallbacks
        private static ConfigEntry<int> configShortIntervalSeconds;
        private static ConfigEntry<int> configLongIntervalSeconds;

        // Messages
        private static ConfigEntry<string> configFastSaveText;
        private static ConfigEntry<string> configShortBackupText;
        private static ConfigEntry<string> configLongBackupText;
        private static ConfigEntry<string> configManualSaveText;

        // ----- LOGGING HELPER -----
        private static void Log(string message)
        {
            // Local wall-clock time is used only in the log text; the backup timers use UtcNow.
            ModLog.LogInfo($"[{DateTime.Now:HH:mm:ss}] {message}");
        }

        // ----- HELPER: PULL CLEAN INTEGER FROM ARGUMENTS -----
        private static int ParseCommandLineArg(string argName, int fallback)
        {
            // The scan returns the first flag whose value parses as an integer; a flag followed by
            // a non-number is passed over and the search goes on.
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // Check for space layout: "-backupshort 900"
                if (string.Equals(args[i], argName, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    // For "-backupshort 900" the next argument "900" parses to 900.
                    if (int.TryParse(args[i + 1], out int val))
                        return val;
                }
                // Check for assignment layout: "-backupshort=900"
                else if (args[i].StartsWith(argName + "=", StringComparison.OrdinalIgnoreCase))
                {
                    // For "-backupshort=900" the substring after the name and the "=" is "900". No
                    // range check follows, so 0 or a negative value makes the matching backup fire
                    // on every save made with players online.
                    if (int.TryParse(args[i].Substring(argName.Length + 1), out int val))
                        return val;
                }
            }
            return fallback;
        }

        private void Awake()
        {
            // Must come first, because Log is called at the end of Awake.
            ModLog = Logger;

            // Register Configuration Items
            configEnableLogging = Config.Bind("General", "EnableLogging", true, "Log in console when saves are executed or skipped.");
            configLogBlockedMessages = Config.Bind("Notifications", "LogBlockedMessages", true, "Log in console whenever an on-screen save notification or countdown is blocked.");

            configMuteAllSaveMessages = Config.Bind("Notifications", "MuteAllSaveMessages", false, "Master switch: completely disables every save banner and countdown on screen.");
            configHideFastSave = Config.Bind("Notifications", "HideFastSaveMessage", false, "Hides the frequent periodic autosave banner and its 30s countdown warning.");
            configShowShortBackup = Config.Bind("Notifications", "ShowShortBackupMessage", false, "Shows a distinct banner when a short backup is taken.");
            configShowLongBackup = Config.Bind("Notifications", "ShowLongBackupMessage", false, "Shows a distinct banner when a long backup is taken.");
            configShowManualSave = Config.Bind("Notifications", "ShowManualSaveMessage", true, "Shows an on-screen alert when an admin runs /save or during shutdown.");

            // Defaults: 900s (15m) and 7200s (2h)
            configShortIntervalSeconds = Config.Bind("Timers", "ShortBackupIntervalSeconds", 900, "Fallback interval in seconds if -backupshort is not passed in the server launch script.");
            configLongIntervalSeconds = Config.Bind("Timers", "LongBackupIntervalSeconds", 7200, "Fallback interval in seconds if -backuplong is not passed in the server launch script.");

            // Resolve intervals from the launch arguments on startup
            effectiveShortInterval = ParseCommandLineArg("-backupshort", configShortIntervalSeconds.Value);
            effectiveLongInterval = ParseCommandLineArg("-backuplong", configLongIntervalSeconds.Value);

            configFastSaveText = Config.Bind("Messages", "FastSaveText", "World saved", "Text displayed for standard autosaves.");
            configShortBackupText = Config.Bind("Messages", "ShortBackupText", "[Short Backup] World saved", "Text displayed when a short-term backup is created.");
            configLongBackupText = Config.Bind("Messages", "LongBackupText", "[Long Backup] World saved", "Text displayed when a long-term backup is created.");
            configManualSaveText = Config.Bind("Messages", "ManualSaveText", "[Server] World saved", "Text displayed for manual /save commands and shutdown saves.");

            // Patching runs after every config entry is bound, because both prefixes read the
            // entries on their first call.
            Harmony.CreateAndPatchAll(typeof(Plugin));
            Log("ServerEmptyStopSave v1.1.0 loaded.");
            Log($"Active Backup Intervals: Short = {effectiveShortInterval}s, Long = {effectiveLongInterval}s.");
        }

        // ----- SERVER WORLD SAVING LOGIC -----
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
        [HarmonyPrefix]
        private static bool PrefixSaveWorld(ZNet __instance, bool sync)
        {
            DateTime now = DateTime.UtcNow;

            // A sync save is always allowed and marked ManualOrShutdown, whatever the player
            // count.
            if (sync)
            {
                currentSaveType = SaveType.ManualOrShutdown;
                if (configEnableLogging.Value) Log("Manual save or server shutdown detected - allowing save.");
                return true;
            }

            int playerCount = __instance.GetNrOfPlayers();

            if (playerCount > 0)
            {
                // Arms the single cleanup save that runs once the server becomes empty.
                pendingFinalSave = true;

                // The long backup is checked first and also resets the short timer. With intervals
                // of 900 and 7200, a save at 7200s is labelled LongBackup and the next ShortBackup
                // comes no sooner than 900s later.
                if ((now - lastLongBackup).TotalSeconds >= effectiveLongInterval)
                {
                    currentSaveType = SaveType.LongBackup;
                    lastLongBackup = now;
                    lastShortBackup = now;
                }
                else if ((now - lastShortBackup).TotalSeconds >= effectiveShortInterval)
                {
                    currentSaveType = SaveType.ShortBackup;
                    lastShortBackup = now;
                }
                else
                {
                    // A save that reaches neither interval is still allowed; only the label
                    // changes, and no timestamp is updated.
                    currentSaveType = SaveType.FastSave;
                }

                if (configEnableLogging.Value) Log($"Save triggered ({currentSaveType}) with {playerCount} player(s) online - saving world.");
                return true;
            }
            else
            {
                if (pendingFinalSave)
                {
                    pendingFinalSave = false;
                    currentSaveType = SaveType.ManualOrShutdown;
                    if (configEnableLogging.Value) Log("Server is empty - running final cleanup save for logged-out players.");
                    return true;
                }

                if (configEnableLogging.Value) Log("Save interval reached, but server is empty (0 players) - autosave skipped.");
                currentSaveType = SaveType.None;
                // Returning false from a Harmony prefix skips the original SaveWorld.
                return false;
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
        [HarmonyPostfix]
        private static void PostfixSaveWorld()
        {
            // Clears the label after SaveWorld so later messages are treated as countdowns again.
            // Harmony runs postfixes even when a prefix skipped the original.
            currentSaveType = SaveType.None;
        }

        // ----- CLIENT SIDE NOTIFICATION FILTER -----
        private static bool IsSaveRelatedText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string lowerText = text.ToLower();
            // Both substrings are checked because "saving" does not contain "save".
            return lowerText.Contains("save") || lowerText.Contains("saving");
        }

        private static bool SuppressMessage(string text, string reason)
        {
            if (configLogBlockedMessages.Value)
            {
                Log($"Suppressed on-screen notification ({reason}): \"{text}\"");
            }
            // Always false, so callers return it straight from the prefix and the original
            // MessageAll is skipped.
            return false;
        }

        [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.MessageAll))]
        [HarmonyPrefix]
        private static bool PrefixMessageAll(MessageHud.MessageType type, ref string text)
        {
            // Messages without save-related wording are never changed or blocked.
            if (IsSaveRelatedText(text))
            {
                if (configMuteAllSaveMessages.Value)
                {
                    return SuppressMessage(text, "MuteAllSaveMessages");
                }

                // With no save in progress, a save-related message is taken as a countdown for an
                // upcoming save, and its kind is guessed from the backup timers.
                if (currentSaveType == SaveType.None)
                {
                    DateTime now = DateTime.UtcNow;
                    // The comparison uses the interval minus 45 seconds. With a 900s short
                    // interval, a countdown counts as a short backup once 855s have passed since
                    // the last short backup. A long-cycle match is checked first and wins when
                    // both match.
                    bool isLongBackupCycle = (now - lastLongBackup).TotalSeconds >= (effectiveLongInterval - 45);
                    bool isShortBackupCycle = (now - lastShortBackup).TotalSeconds >= (effectiveShortInterval - 45);

                    if (isLongBackupCycle)
                    {
                        // A countdown is hidden only when fast saves are hidden and the matching
                        // backup banner is not enabled. Otherwise it gets the label prefix;
                        // because text is passed by ref, the new text reaches the original method.
                        if (configHideFastSave.Value && !configShowLongBackup.Value) return SuppressMessage(text, "Long Backup Countdown");
                        text = "[Long Backup] " + text;
                        return true;
                    }

                    if (isShortBackupCycle)
                    {
                        if (configHideFastSave.Value && !configShowShortBackup.Value) return SuppressMessage(text, "Short Backup Countdown");
                        text = "[Short Backup] " + text;
                        return true;
                    }

                    if (configHideFastSave.Value) return SuppressMessage(text, "Autosave Countdown");
                    return true;
                }

                // During a save, the banner text is replaced with the configured message for the
                // save type set by PrefixSaveWorld.
                switch (currentSaveType)
                {
                    case SaveType.FastSave:
                        if (configHideFastSave.Value) return SuppressMessage(text, "FastSave Banner");
                        text = configFastSaveText.Value;
                        break;

                    case SaveType.ShortBackup:
                        if (configHideFastSave.Value && !configShowShortBackup.Value) return SuppressMessage(text, "ShortBackup Banner");
                        text = configShortBackupText.Value;
                        break;

                    case SaveType.LongBackup:
                        if (configHideFastSave.Value && !configShowLongBackup.Value) return SuppressMessage(text, "LongBackup Banner");
                        text = configLongBackupText.Value;
                        break;

                    case SaveType.ManualOrShutdown:
                        // Manual and shutdown banners are controlled only by their own toggle;
                        // HideFastSaveMessage does not affect them.
                        if (!configShowManualSave.Value) return SuppressMessage(text, "ManualSave Banner");
                        text = configManualSaveText.Value;
                        break;

                    default:
                        if (configHideFastSave.Value) return SuppressMessage(text, "General Save Banner");
                        break;
                }
            }
            // Non-save text, and save text that was not suppressed, falls through here and is
            // shown.
            return true;
        }
    }
}
