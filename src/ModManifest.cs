/*
 * Builds the server's catalogue of allowed mods from DLLs in two folders under the BepInEx config
 * directory. Plugins in the required folder must be on every client, and plugins in the optional
 * folder may be. Initialize sets the paths and creates the folders. BuildOnce later fills Required
 * and Optional a single time: it hashes each DLL and reads its plugin GUID and version with
 * Mono.Cecil, without loading the assembly. The server's own plugin is always required, and any
 * fatal problem leaves IsValid false, which makes validation reject every client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Mono.Cecil;

namespace MiviTra
{
    /// <summary>
    /// Loads the server's trusted-mod catalogue from files that an Admin must
    /// deliberately place under BepInEx/config/MiviTra/.
    ///
    /// Manifest changes are restart-only: the manifest is built once and
    /// cached for the rest of the session.
    /// </summary>
    internal static class ModManifest
    {
        /// <summary>
        /// Both start empty and case-insensitive, so lookups before a build find nothing instead of
        /// throwing. This class only ever replaces them as a whole.
        /// </summary>
        public static Dictionary<string, ModFingerprint> Required { get; private set; } = Empty();
        public static Dictionary<string, ModFingerprint> Optional { get; private set; } = Empty();
        /// <summary>
        /// Null until Initialize runs. A null folder path makes enumeration fail, and for the
        /// required folder that failure is fatal.
        /// </summary>
        public static string RootPath { get; private set; }
        public static string RequiredPath { get; private set; }
        public static string OptionalPath { get; private set; }

        // BuildCore hashes every catalogue DLL and reads plugin metadata with
        // Cecil. It runs only once; repeating it could also violate
        // multiplayer handshake deadlines.
        private static bool _isBuilt;
        /// <summary>
        /// Guards the build together with the double check of _isBuilt in BuildOnce.
        /// </summary>
        private static readonly object BuildLock = new object();
        /// <summary>
        /// False until a build finishes without fatal errors.
        /// </summary>
        public static bool IsValid { get; private set; }

        /// <summary>
        /// CreateDirectory does nothing for folders that already exist, so calling this again is
        /// harmless.
        /// </summary>
        public static void Initialize()
        {
            RootPath = Path.Combine(Paths.ConfigPath, "MiviTra");
            RequiredPath = Path.Combine(RootPath, "ModsObligatorios");
            OptionalPath = Path.Combine(RootPath, "ModsOpcionales");
            Directory.CreateDirectory(RequiredPath);
            Directory.CreateDirectory(OptionalPath);
        }

        /// <summary>
        /// The first check skips the lock once the build is done, and the second check stops a
        /// concurrent caller from building again. Because _isBuilt is set in finally, a failed
        /// build is never retried; the empty, invalid manifest stays for the whole session.
        /// </summary>
        public static void BuildOnce()
        {
            if (_isBuilt) return;

            lock (BuildLock)
            {
                if (_isBuilt) return;
                try
                {
                    BuildCore();
                }
                catch (Exception ex)
                {
                    Required = Empty();
                    Optional = Empty();
                    IsValid = false;
                    try { Plugin.Log.LogError($"Mod manifest build failed safely: {ex}"); }
                    catch { }
                }
                finally
                {
                    _isBuilt = true;
                }
            }
        }

        /// <summary>
        /// Fills local dictionaries and publishes them only after both folders are read. They are
        /// published even when invalid, so the summary log reports real counts.
        /// </summary>
        private static void BuildCore()
        {
            Dictionary<string, ModFingerprint> required = Empty();
            Dictionary<string, ModFingerprint> optional = Empty();
            List<string> fatalErrors = new List<string>();
            List<string> warnings = new List<string>();

            ModFingerprint self;
            // The server's own fingerprint comes from ServerModSet and is added as required before
            // the folders. A copy of the same DLL in the required folder is therefore reported as
            // a duplicate.
            if (ServerModSet.Mods.TryGetValue("com.sylalor.anticheat", out self))
            {
                required.Add(self.Guid, self);
            }
            else
            {
                fatalErrors.Add("MiviTra could not fingerprint its own DLL");
            }

            // Errors in the required folder are fatal. Errors in the optional folder are only
            // warnings, so a broken optional DLL is skipped and the rest stays valid.
            AddFolder(RequiredPath, required, "required", true, fatalErrors, warnings);
            AddFolder(OptionalPath, optional, "optional", false, fatalErrors, warnings);

            // Both dictionaries ignore case, so the same GUID in different letter case still
            // counts as being in both lists.
            foreach (string guid in required.Keys)
            {
                if (optional.ContainsKey(guid))
                    fatalErrors.Add("mod '" + guid + "' appears in both ModsObligatorios and ModsOpcionales");
            }

            // The count includes the server's own plugin. Example: 60 required plus 41 optional is
            // 101, which is fatal.
            if (required.Count + optional.Count > 100)
                fatalErrors.Add("manifest contains more than " + 100 + " mods");

            Required = required;
            Optional = optional;
            IsValid = fatalErrors.Count == 0;

            foreach (string error in fatalErrors) Plugin.SafeLogError("Invalid mod manifest: " + error);
            foreach (string warning in warnings) Plugin.SafeLogWarning("Optional mod skipped: " + warning);

            try
            {
                Plugin.Log.LogInfo(
                      "Mod manifest cached: required=" + required.Count +
                      ", optional=" + optional.Count +
                      ", warnings=" + warnings.Count +
                      ", fatal-errors=" + fatalErrors.Count +
                      ", valid=" + IsValid + ". " +
                      "Restart the server after changing catalog DLLs.");
            }
            catch { }
        }

        /// <summary>
        /// Reads only the top level of the folder; subfolders are ignored. Each DLL is handled on
        /// its own, so one unreadable file reports a problem and does not stop the others. A DLL
        /// with several plugin attributes adds one entry per plugin, all sharing the file's hash.
        /// </summary>
        private static void AddFolder(
            string folder,
            Dictionary<string, ModFingerprint> destination,
            string label,
            bool errorsAreFatal,
            List<string> fatalErrors,
            List<string> warnings)
        {
            string[] files;
            try { files = Directory.GetFiles(folder, "*.dll", SearchOption.TopDirectoryOnly); }
            catch (Exception ex) { AddProblem("could not enumerate " + label + " folder '" + folder + "': " + ex.Message, errorsAreFatal, fatalErrors, warnings); return; }

            foreach (string path in files)
            {
                try
                {
                    string hash = ServerModSet.ComputeSha256(path);
                    List<ModFingerprint> plugins = ReadPluginMetadata(path, hash);
                    if (plugins.Count == 0)
                    {
                        AddProblem(label + " DLL '" + Path.GetFileName(path) + "' does not contain a BepInEx plugin", errorsAreFatal, fatalErrors, warnings);
                        continue;
                    }

                    foreach (ModFingerprint plugin in plugins)
                    {
                        // The first GUID seen keeps its entry, and later copies become problems.
                        // The order of files from the directory listing is not specified.
                        if (destination.ContainsKey(plugin.Guid))
                        {
                            AddProblem("duplicate " + label + " mod GUID '" + plugin.Guid + "' in '" + Path.GetFileName(path) + "'", errorsAreFatal, fatalErrors, warnings);
                            continue;
                        }
                        destination.Add(plugin.Guid, plugin);

                        // One structured, secret-free manifest log per cataloged
                        // DLL with file, GUID, and version - the fastest way for a
                        // designer to verify how the server interpreted the
                        // catalog. The SHA-256 is computed just above but
                        // deliberately never logged.
                        Plugin.SafeLogInfo(
                            "Manifest " + label + ": file='" + Path.GetFileName(path) +
                            "', guid='" + plugin.Guid + "', version='" + plugin.Version + "'.");
                    }
                }
                catch (Exception ex)
                {
                    AddProblem("could not inspect " + label + " DLL '" + Path.GetFileName(path) + "': " + ex.Message, errorsAreFatal, fatalErrors, warnings);
                }
            }
        }

        private static void AddProblem(string message, bool fatal, List<string> fatalErrors, List<string> warnings)
        {
            if (fatal) fatalErrors.Add(message);
            else warnings.Add(message);
        }

        /// <summary>
        /// Finds the plugin attribute by its full type name, so the BepInEx type does not need to
        /// be resolved. It reads constructor argument 0 as the GUID and argument 2 as the version.
        /// A single incomplete attribute throws, so the whole DLL is reported as a problem.
        /// </summary>
        private static List<ModFingerprint> ReadPluginMetadata(string path, string hash)
        {
            List<ModFingerprint> plugins = new List<ModFingerprint>();

            // Use the same search roots Valheim/BepInEx loaded assemblies from.
            // Bare AssemblyDefinition.ReadAssembly can fail for valid plugins when
            // their dependencies live beside the DLL or in BepInEx/core/Valheim.
            using (DefaultAssemblyResolver resolver = new DefaultAssemblyResolver())
            {
                AddSearchDirectory(resolver, Path.GetDirectoryName(path));
                AddSearchDirectory(resolver, Path.Combine(Paths.BepInExRootPath, "core"));
                AddSearchDirectory(resolver, Paths.ManagedPath);

                // InMemory reads the whole file into memory, so the file is not kept open after
                // reading.
                ReaderParameters parameters = new ReaderParameters
                {
                    AssemblyResolver = resolver,
                    InMemory = true,
                    ReadSymbols = false,
                    ReadingMode = ReadingMode.Immediate
                };

                using (AssemblyDefinition asm = AssemblyDefinition.ReadAssembly(path, parameters))
                {
                    // Includes nested types, so a plugin class declared inside another class is
                    // still found.
                    foreach (TypeDefinition type in GetAllTypes(asm.MainModule.Types))
                    {
                        foreach (CustomAttribute attr in type.CustomAttributes)
                        {
                            if (attr.AttributeType.FullName != "BepInEx.BepInPlugin") continue;
                            if (attr.ConstructorArguments.Count < 3)
                                throw new InvalidDataException("BepInPlugin metadata is incomplete.");

                            string guid = attr.ConstructorArguments[0].Value as string;
                            string version = attr.ConstructorArguments[2].Value as string;
                            if (string.IsNullOrWhiteSpace(guid) || string.IsNullOrWhiteSpace(version))
                                throw new InvalidDataException("BepInPlugin GUID or version is empty.");

                            plugins.Add(new ModFingerprint(guid, version, hash));
                        }
                    }
                }
            }

            return plugins;
        }

        /// <summary>
        /// Skips directories that are null, blank or missing, so the resolver only searches folders
        /// that exist.
        /// </summary>
        private static void AddSearchDirectory(DefaultAssemblyResolver resolver, string directory)
        {
            if (resolver == null || string.IsNullOrWhiteSpace(directory)) return;
            if (Directory.Exists(directory)) resolver.AddSearchDirectory(directory);
        }

        /// <summary>
        /// Depth-first, with each type returned before its nested types.
        /// </summary>
        private static IEnumerable<TypeDefinition> GetAllTypes(IEnumerable<TypeDefinition> types)
        {
            foreach (TypeDefinition type in types)
            {
                yield return type;
                foreach (TypeDefinition nested in GetAllTypes(type.NestedTypes))
                    yield return nested;
            }
        }

        /// <summary>
        /// Every catalogue dictionary ignores GUID case.
        /// </summary>
        private static Dictionary<string, ModFingerprint> Empty()
        {
            return new Dictionary<string, ModFingerprint>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
