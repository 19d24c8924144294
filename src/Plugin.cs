/*
 * Starts the mod when BepInEx calls Awake. It binds five settings into static entries that other
 * code reads, initializes the mod manifest, applies every Harmony patch in this assembly, and only
 * then sets ShouldRun. If any of these steps throws, the error is logged and ShouldRun stays
 * false, while entries bound before the throw remain set. The Safe logging helpers can be called
 * at any time, even before Awake has set Log or while the logger itself is failing; in those cases
 * they do nothing.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace MiviTra
{
    /// <summary>
    /// The plugin that BepInEx starts: binds the settings, prepares the mod
    /// catalogue folders and installs the networking patches.
    /// </summary>
    [BepInPlugin("com.sylalor.anticheat", "MiviTra", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ManualLogSource Log { get; private set; }
        public static bool ShouldRun { get; private set; }
        public static ConfigEntry<string> EnforcementMode { get; private set; }
        public static ConfigEntry<float> KickTimeoutSeconds { get; private set; }
        public static ConfigEntry<int> HandshakeRetries { get; private set; }
        public static ConfigEntry<bool> LogAcceptedConnections { get; private set; }
        public static ConfigEntry<int> MaxDisplayedProblems { get; private set; }

        private void Awake()
        {
            // Log is assigned first and outside the try, so the catch below can still report a
            // failure through it.
            Log = Logger;
            try
            {
                EnforcementMode = Config.Bind("General", "EnforcementMode", "Enforce",
                    "Enforce rejects players whose mods do not match; AuditOnly only logs whom it would reject.");
                KickTimeoutSeconds = Config.Bind("General", "KickTimeoutSeconds", 10f,
                    "Seconds to wait for a client's mod list before asking again or rejecting it.");
                HandshakeRetries = Config.Bind("General", "HandshakeRetries", 2,
                    "How many times the mod-list request is repeated before the client is rejected.");
                LogAcceptedConnections = Config.Bind("General", "LogAcceptedConnections", true,
                    "Log each client whose mod set is accepted.");
                MaxDisplayedProblems = Config.Bind("General", "MaxDisplayedProblems", 8,
                    "Most mod problems listed in the reason that a rejected player sees.");
                ModManifest.Initialize();
                new Harmony("com.sylalor.anticheat").PatchAll(typeof(Plugin).Assembly);
                // This is set last. A throw from Bind, ModManifest.Initialize or PatchAll skips
                // it, so ShouldRun is true only after every step has succeeded.
                ShouldRun = true;
            }
            catch (Exception ex)
            {
                SafeLogError($"MiviTra failed to start and stays disabled: {ex}");
            }
        }

        public static void SafeLogInfo(string message)
        {
            // Log is null until Awake runs, so ?. turns the call into a no-op. The empty catch
            // keeps a failing logger from reaching the caller.
            try { Log?.LogInfo(message); }
            catch { }
        }

        public static void SafeLogWarning(string message)
        {
            try { Log?.LogWarning(message); }
            catch { }
        }

        public static void SafeLogError(string message)
        {
            try { Log?.LogError(message); }
            catch { }
        }
    }
}
