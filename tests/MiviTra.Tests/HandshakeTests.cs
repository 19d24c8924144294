/*
 * Drives the start program exactly as a user would: each Game runs GameStart.dll under dotnet as
 * its own process, with its own folder below a per-test temp root. Helpers lay out BepInEx/plugins
 * and the catalogue folders, and write small plugin DLLs with Mono.Cecil, so each test controls
 * which GUIDs, versions and file bytes the server requires and the client loads. A server is
 * always started and waited on before its client. The tests then poll the captured standard output
 * for log lines and the client's disconnect dialog text, and Dispose kills every process and
 * deletes the folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace MiviTra.Tests
{
    /// <summary>
    /// Runs the start program as a user does: a server and a client, each a
    /// process with its own game folder and the built plugin in BepInEx/plugins.
    /// </summary>
    public class HandshakeTests : IDisposable
    {
        /// <summary>
        /// These are the catalogue subfolders under BepInEx/config/MiviTra: the required list and
        /// the optional list. Start_WritesSettingsAndCatalogueFolders checks that the plugin
        /// creates both.
        /// </summary>
        private const string Required = "ModsObligatorios";
        private const string Optional = "ModsOpcionales";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own root, and Dispose
        /// removes it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "mivitra-" + Guid.NewGuid().ToString("N"));
        private readonly List<Game> _games = new List<Game>();
        private readonly int _port;

        public HandshakeTests()
        {
            // Binding port 0 makes the system choose a free port. The probe is stopped at once so
            // that the server process can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        public void Dispose()
        {
            // Processes are killed before the delete so that their open files do not block it. Any
            // error from the delete is swallowed.
            foreach (Game game in _games) game.Dispose();
            try { Directory.Delete(_root, true); }
            catch { }
        }

        [Fact]
        public void Start_WritesSettingsAndCatalogueFolders()
        {
            // With null settings, no config file exists yet, so Bind writes every default into a
            // new file.
            string server = NewGame("server", null, true);
            Server(server);

            string config = Path.Combine(server, "BepInEx", "config");
            string settings = File.ReadAllText(Path.Combine(config, "com.sylalor.anticheat.cfg"));
            // These are the defaults from Plugin.Awake. The bool is written as "True" because
            // Convert.ToString formats it that way.
            foreach (string line in new[] { "EnforcementMode = Enforce", "KickTimeoutSeconds = 10", "HandshakeRetries = 2",
                "LogAcceptedConnections = True", "MaxDisplayedProblems = 8" })
            {
                Assert.Contains(line, settings);
            }
            Assert.True(Directory.Exists(Path.Combine(config, "MiviTra", Required)));
            Assert.True(Directory.Exists(Path.Combine(config, "MiviTra", Optional)));
        }

        [Fact]
        public void MatchingClient_IsAccepted_WithoutAnOptionalMod_AndDespiteABadOptionalDll()
        {
            string server = NewGame("server", null, true);
            string client = NewGame("client", null, true);
            // Mod writes the DLL into the server's catalogue and returns its path. The client gets
            // a copy of those exact bytes, so the hashes match; a second Mod call would produce
            // different bytes.
            File.Copy(Mod(Catalogue(server, Required, "req.a.dll"), "req.a", "1.0.0"), Plugin(client, "req.a.dll"));
            File.Copy(Mod(Catalogue(server, Optional, "opt.b.dll"), "opt.b", "1.0.0"), Plugin(client, "opt.b.dll"));
            // opt.c exists only in the server's catalogue, so this checks that an optional mod
            // absent on the client is no reason to reject.
            Mod(Catalogue(server, Optional, "opt.c.dll"), "opt.c", "1.0.0");
            // A file that is not an assembly, placed in the optional folder, must be skipped with
            // a log line rather than invalidate the catalogue.
            File.WriteAllText(Catalogue(server, Optional, "junk.dll"), "not a DLL");
            Game host = Server(server);
            Game player = Client(client, "Alice");

            // The client loads three plugins: MiviTra, req.a and opt.b.
            string log = host.WaitFor("mod set OK (3 mods).");
            Assert.Contains("Optional mod skipped: could not inspect optional DLL 'junk.dll'", log);
            Assert.Contains("valid=True", log);
            Assert.False(player.HasExited);
        }

        [Fact]
        public void MismatchedClient_IsKicked_AndSeesTheReasons()
        {
            // Five problems against a limit of 4: four are listed and the rest is summed up, 5 - 4
            // = 1, in the trailing line.
            Game[] games = StartMismatchedClient("MaxDisplayedProblems = 4");
            string dialog = games[1].WaitForExit();
            string log = games[0].WaitFor("... y 1 problema(s) más.");

            Assert.Contains("Kicking peer", log);
            Assert.Contains("5 mod problem(s)", log);
            // The dialog is cut at its marker so that the reasons are checked in the dialog text
            // itself and not in earlier client log lines.
            dialog = dialog.Substring(dialog.IndexOf("Disconnect dialog: ", StringComparison.Ordinal));
            foreach (string reason in new[]
            {
                "Falta el mod obligatorio req.a v1.0.0.",
                "Versión incorrecta de req.b. Instalada: 2.0.0. Requerida: 1.0.0.",
                "El archivo de req.c v1.0.0 no coincide con el requerido por el servidor.",
                "El archivo de opt.d v1.0.0 no coincide con el requerido por el servidor.",
                "... y 1 problema(s) más."
            })
            {
                Assert.Contains(reason, log);
                Assert.Contains(reason, dialog);
            }
            // After the kick, the server must also drop the peer from its own list.
            games[0].WaitFor("ZNet: disconnected peer");
        }

        [Fact]
        public void AuditOnly_LogsWhatItWouldReject_AndKeepsTheClient()
        {
            Game[] games = StartMismatchedClient("EnforcementMode = AuditOnly");
            // The fifth problem, the unauthorized extra.e, appears because the default limit of 8
            // covers all five.
            string log = games[0].WaitFor("Mod no autorizado: extra.e v1.0.0.");

            Assert.Contains("Audit-only: would reject peer", log);
            Assert.Contains("Falta el mod obligatorio req.a v1.0.0.", log);
            Assert.DoesNotContain("Kicking peer", log);
            // Gives a kick time to arrive before checking that the client process is still
            // running.
            Thread.Sleep(500);
            Assert.False(games[1].HasExited);
        }

        [Fact]
        public void ClientWithoutThePlugin_IsKickedAfterTheRetries()
        {
            // A short timeout and a single retry keep the test fast: the server asks, waits 0.2 s,
            // asks once more, waits again, then rejects. The \n puts both settings on separate
            // lines under [General].
            Game host = Server(NewGame("server", "KickTimeoutSeconds = 0.2\nHandshakeRetries = 1", true));
            // Without MiviTra in its plugins folder, the client never answers the mod-list
            // request.
            string dialog = Client(NewGame("client", null, false), "Bob").WaitForExit();

            Assert.Contains("Disconnect dialog: Kicked from the server.", dialog);
            string log = host.WaitFor("MiviTra puede estar ausente o ser incompatible.");
            // Exactly one retry is logged, and a second one must never occur.
            Assert.Contains("retry 1/1.", log);
            Assert.DoesNotContain("retry 2/", log);
        }

        [Fact]
        public void MalformedModList_IsRejected()
        {
            Game host = Server(NewGame("server", null, true));
            string reason = null;
            using (TcpClient connection = new TcpClient("localhost", _port))
            {
                ZRpc rpc = new ZRpc(connection);
                // The test acts as a raw client in this process. It answers the request with a
                // count of 2 but only one string, so reading the list runs past the end of the
                // package.
                rpc.Register("FuriousAC_Request", r =>
                {
                    ZPackage cut = new ZPackage();
                    cut.Write(2);
                    cut.Write("com.sylalor.anticheat");
                    r.Invoke("FuriousAC_Reply", cut);
                });
                // The reject call carries a package whose first string is the reason shown to the
                // player.
                rpc.Register<ZPackage>("FuriousAC_Reject", (r, pkg) => reason = pkg.ReadString());
                ZPackage info = new ZPackage();
                // Uses the layout SendPeerInfo writes: a long uid, then the name. The uid 7
                // reappears in the server's log line checked below.
                info.Write(7L);
                info.Write("Mallory");
                rpc.Invoke("PeerInfo", info);
                // Polls for up to 1000 × 20 ms = 20 s. Each rpc.Update runs the calls received so
                // far on this thread, which is where reason gets set.
                for (int i = 0; i < 1000 && reason == null; i++)
                {
                    rpc.Update();
                    Thread.Sleep(20);
                }
            }

            Assert.Equal("incompatible or malformed mod-list handshake. Update MiviTra to the server's version.", reason);
            host.WaitFor("Failed to deserialize client mod list from 7");
        }

        [Fact]
        public void InvalidCatalogue_RefusesTheClient()
        {
            string server = NewGame("server", null, true);
            // A null guid produces a DLL with no plugin type, which the required list cannot
            // accept.
            Mod(Catalogue(server, Required, "empty.dll"), null, null);
            // The same DLL placed in both folders puts mod twice in the required and optional
            // lists at once.
            File.Copy(Mod(Catalogue(server, Required, "twice.dll"), "twice", "1.0.0"), Catalogue(server, Optional, "twice.dll"));
            Game host = Server(server);
            string dialog = Client(NewGame("client", null, true), "Carol").WaitForExit();

            Assert.Contains("El manifiesto de mods del servidor no es válido. Contacta a un administrador.", dialog);
            // The output is read directly without WaitFor, because these lines are expected before
            // the client has been refused and has exited.
            string log = host.Output;
            Assert.Contains("Invalid mod manifest: required DLL 'empty.dll' does not contain a BepInEx plugin", log);
            Assert.Contains("Invalid mod manifest: mod 'twice' appears in both ModsObligatorios and ModsOpcionales", log);
        }

        // The server's catalogue and a client that differs from it in five ways.
        private Game[] StartMismatchedClient(string settings)
        {
            string server = NewGame("server", settings, true);
            string client = NewGame("client", null, true);
            Mod(Catalogue(server, Required, "req.a.dll"), "req.a", "1.0.0");
            Mod(Catalogue(server, Required, "req.b.dll"), "req.b", "1.0.0");
            // Same GUID as the catalogue's req.b but version 2.0.0 instead of 1.0.0.
            Mod(Plugin(client, "req.b.dll"), "req.b", "2.0.0");
            // req.c and opt.d are written twice with the same GUID and version. Each Mod call
            // gives new bytes, so only the file hash differs.
            Mod(Catalogue(server, Required, "req.c.dll"), "req.c", "1.0.0");
            Mod(Plugin(client, "req.c.dll"), "req.c", "1.0.0");
            Mod(Catalogue(server, Optional, "opt.d.dll"), "opt.d", "1.0.0");
            Mod(Plugin(client, "opt.d.dll"), "opt.d", "1.0.0");
            // extra.e exists only on the client and is not in either catalogue list.
            Mod(Plugin(client, "extra.e.dll"), "extra.e", "1.0.0");
            return new[] { Server(server), Client(client, "Mallory") };
        }

        private string NewGame(string name, string settings, bool withPlugin)
        {
            string game = Path.Combine(_root, name);
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins"));
            // Copies the freshly built MiviTra.dll from the test output folder; a client without
            // it can never answer the handshake.
            if (withPlugin) File.Copy(Path.Combine(AppContext.BaseDirectory, "MiviTra.dll"), Plugin(game, "MiviTra.dll"));
            if (settings != null)
            {
                Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
                // Writes the settings under [General], the section Plugin binds, before the server
                // starts, so Bind reads these values instead of the defaults.
                File.WriteAllText(Path.Combine(game, "BepInEx", "config", "com.sylalor.anticheat.cfg"), "[General]\n" + settings + "\n");
            }
            return game;
        }

        private static string Plugin(string game, string file)
        {
            return Path.Combine(game, "BepInEx", "plugins", file);
        }

        private static string Catalogue(string game, string folder, string file)
        {
            string path = Path.Combine(game, "BepInEx", "config", "MiviTra", folder);
            // Creates the folder first so that callers can write or copy a file to the returned
            // path straight away.
            Directory.CreateDirectory(path);
            return Path.Combine(path, file);
        }

        // Writes a tiny BepInEx plugin DLL, or one with no plugin when guid is null.
        // Each DLL gets a new module id, so two of the same mod differ in their bytes.
        private static string Mod(string path, string guid, string version)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            using (AssemblyDefinition assembly = AssemblyDefinition.CreateAssembly(
                new AssemblyNameDefinition(name, new Version(1, 0)), name, ModuleKind.Dll))
            {
                ModuleDefinition module = assembly.MainModule;
                // Without a guid, the assembly is written with no types, which gives the "does not
                // contain a BepInEx plugin" case.
                if (guid != null)
                {
                    TypeDefinition type = new TypeDefinition("TestMods", "ModPlugin",
                        TypeAttributes.Public | TypeAttributes.Class, module.ImportReference(typeof(BaseUnityPlugin)));
                    MethodDefinition constructor = new MethodDefinition(".ctor",
                        MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName |
                        MethodAttributes.RTSpecialName, module.TypeSystem.Void);
                    ILProcessor il = constructor.Body.GetILProcessor();
                    il.Emit(OpCodes.Ldarg_0);
                    // The constructor only calls BaseUnityPlugin's protected parameterless
                    // constructor, hence the NonPublic lookup. That base constructor reads the
                    // BepInPlugin attribute, so the attribute added below must be present.
                    il.Emit(OpCodes.Call, module.ImportReference(typeof(BaseUnityPlugin).GetConstructor(
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                        null, Type.EmptyTypes, null)));
                    il.Emit(OpCodes.Ret);
                    type.Methods.Add(constructor);

                    CustomAttribute plugin = new CustomAttribute(module.ImportReference(
                        typeof(BepInPlugin).GetConstructor(new[] { typeof(string), typeof(string), typeof(string) })));
                    // The guid serves as both the GUID and the Name, so log lines name the mod by
                    // its GUID.
                    foreach (string value in new[] { guid, guid, version })
                    {
                        plugin.ConstructorArguments.Add(new CustomAttributeArgument(module.TypeSystem.String, value));
                    }
                    type.CustomAttributes.Add(plugin);
                    module.Types.Add(type);
                }
                assembly.Write(path);
            }
            return path;
        }

        private Game Server(string game)
        {
            Game server = Start("server", game, _port.ToString());
            // Blocks until the server is listening, so a client started right after can connect.
            server.WaitFor("ZNet: server listening");
            return server;
        }

        private Game Client(string game, string playerName)
        {
            // Does not wait, so tests can watch the client's output while it connects.
            return Start("client", game, _port.ToString(), playerName);
        }

        private Game Start(params string[] args)
        {
            Game game = new Game(args);
            _games.Add(game);
            return game;
        }

        private sealed class Game : IDisposable
        {
            private readonly Process _process = new Process();
            private readonly StringBuilder _output = new StringBuilder();

            public Game(string[] args)
            {
                // Only standard output is redirected. Lines arrive through the event on another
                // thread, so they are appended under the same lock the Output getter takes.
                _process.StartInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
                _process.StartInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameStart.dll"));
                foreach (string arg in args) _process.StartInfo.ArgumentList.Add(arg);
                _process.OutputDataReceived += (sender, e) =>
                {
                    lock (_output) _output.AppendLine(e.Data);
                };
                _process.Start();
                _process.BeginOutputReadLine();
            }

            public string Output
            {
                get { lock (_output) return _output.ToString(); }
            }

            public bool HasExited
            {
                get { return _process.HasExited; }
            }

            public string WaitFor(string text)
            {
                // Polls for up to 600 × 50 ms = 30 s. The Assert then fails with the full output
                // if the text never appeared; otherwise it returns a snapshot that also includes
                // later lines.
                for (int i = 0; i < 600 && !Output.Contains(text); i++) Thread.Sleep(50);
                Assert.Contains(text, Output);
                return Output;
            }

            public string WaitForExit()
            {
                Assert.True(_process.WaitForExit(30000), "The game did not end:\n" + Output);
                // After the timed wait succeeds, the parameterless overload also waits until the
                // redirected output has been fully read, so the returned output is complete.
                _process.WaitForExit();
                return Output;
            }

            public void Dispose()
            {
                // A process that is still running, such as a server, is killed so that no game
                // outlives its test.
                if (!_process.HasExited) _process.Kill();
                _process.Dispose();
            }
        }
    }
}
