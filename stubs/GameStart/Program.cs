// Start program standing in for the game: a dedicated server or a client on
// this machine, with the BepInEx stand-in loading <gameDir>/BepInEx/plugins.
using System;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;

internal static class Program
{
    // The engine calls each MonoBehaviour's private Update once a frame.
    private static readonly MethodInfo ZNetUpdate =
        typeof(ZNet).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);

    private static int Main(string[] args)
    {
        bool server = args.Length == 3 && args[0] == "server";
        if (!server && !(args.Length == 4 && args[0] == "client"))
        {
            Console.Error.WriteLine("usage: GameStart server <gameDir> <port>");
            Console.Error.WriteLine("       GameStart client <gameDir> <port> <playerName>");
            return 2;
        }

        Paths.SetGameRootPath(args[1]);
        Chainloader.Start();
        ZNet znet = new ZNet();
        int port = int.Parse(args[2]);
        if (server)
        {
            znet.StartServer(port);
            while (true) RunFrame(znet);
        }

        znet.Connect("localhost", port, args[3]);
        while (znet.GetPeers().Count > 0) RunFrame(znet);

        FejdStartup menu = new FejdStartup();
        menu.ShowConnectError();
        Console.WriteLine("Disconnect dialog: " + menu.m_connectionFailedError.text);
        return 0;
    }

    private static void RunFrame(ZNet znet)
    {
        ZNetUpdate.Invoke(znet, null);
        Thread.Sleep(20);
    }
}
