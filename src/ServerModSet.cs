/*
 * Fingerprints every plugin the loader reports and keeps the results in the shared static Mods
 * map, keyed by GUID regardless of letter case. Each fingerprint holds the plugin's GUID, its
 * version text and the SHA-256 of its DLL. BuildOnce must run before WriteTo, which sends the map
 * as a count followed by three strings per mod. ReadFrom reads that same layout back into a new
 * map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;

namespace MiviTra
{
    /// <summary>
    /// The plugins that this machine has loaded, fingerprinted once. The server
    /// takes its own entry from it; the client answers the handshake with it.
    /// </summary>
    internal static class ServerModSet
    {
        public static Dictionary<string, ModFingerprint> Mods { get; } =
            new Dictionary<string, ModFingerprint>(StringComparer.OrdinalIgnoreCase);

        private static bool _isBuilt;

        public static void BuildOnce()
        {
            // The flag is set before the loop, so later calls return at once even if some plugins
            // failed. A plugin that could not be hashed stays out of Mods for good.
            if (_isBuilt) return;
            _isBuilt = true;

            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                try
                {
                    // The indexer overwrites, so when two plugins' GUIDs differ only in case, the
                    // last one is kept.
                    Mods[info.Metadata.GUID] = new ModFingerprint(
                        info.Metadata.GUID, info.Metadata.Version.ToString(), ComputeSha256(info.Location));
                }
                catch (Exception ex)
                {
                    Plugin.SafeLogError("Could not fingerprint plugin '" + info.Metadata.GUID + "': " + ex.Message);
                }
            }
        }

        public static string ComputeSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                // The dash-joined hex pairs are flattened and lowercased. For example, bytes AB 01
                // give "AB-01" and then "ab01"; a full hash gives 64 characters.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static void WriteTo(ZPackage pkg)
        {
            pkg.Write(Mods.Count);
            foreach (ModFingerprint mod in Mods.Values)
            {
                pkg.Write(mod.Guid);
                pkg.Write(mod.Version);
                pkg.Write(mod.Sha256);
            }
        }

        // Throws on a cut list or a repeated GUID.
        public static Dictionary<string, ModFingerprint> ReadFrom(ZPackage pkg)
        {
            Dictionary<string, ModFingerprint> mods =
                new Dictionary<string, ModFingerprint>(StringComparer.OrdinalIgnoreCase);
            int count = pkg.ReadInt();
            // A negative count runs no iterations and yields an empty map. The repeated-GUID check
            // ignores case, so "A.b" after "a.B" throws.
            for (int i = 0; i < count; i++)
            {
                ModFingerprint mod = new ModFingerprint(pkg.ReadString(), pkg.ReadString(), pkg.ReadString());
                mods.Add(mod.Guid, mod);
            }
            return mods;
        }
    }
}
