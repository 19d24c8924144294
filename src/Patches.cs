/*
 * Wires the enforcement into Valheim's networking with Harmony postfixes and a set of RPC
 * handlers. Each new connection gets four custom RPCs. When the server receives a peer's info it
 * builds its caches, starts the handshake clock and sends the request. The client answers with its
 * mod set, and the server validates it. A rejection flows back as a reason that the client stores
 * and acknowledges. ZNet.Update drives the server's timeout ticks, and every hook catches its own
 * exceptions so that none propagate into ZNet.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MiviTra
{
    /// <summary>
    /// Hooks into Valheim's networking to install a lightweight, quiet RPC
    /// that exchanges mod lists between server and client when they connect.
    /// </summary>
    // OnNewConnection fires once per connection (before the handshake), which
    // makes it the right place to install the mod-list RPCs once per peer.
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class ZNet_OnNewConnection_Patch
    {
        /// <summary>
        /// No server check here: the client needs the request and reject handlers, and the server
        /// needs the reply and acknowledgement handlers.
        /// </summary>
        private static void Postfix(ZNetPeer peer)
        {
            try
            {
                if (!Plugin.ShouldRun || peer == null || peer.m_rpc == null) return;
                peer.m_rpc.Register(RpcHandlers.RpcRequestName, RpcHandlers.OnRequest);
                peer.m_rpc.Register<ZPackage>(RpcHandlers.RpcReplyName, RpcHandlers.OnReply);
                peer.m_rpc.Register<ZPackage>(RpcHandlers.RpcRejectName, RpcHandlers.OnReject);
                peer.m_rpc.Register(RpcHandlers.RpcRejectAckName, RpcHandlers.OnRejectAck);
            }
            catch (Exception ex)
            {
                Plugin.SafeLogError($"Failed to register MiviTra RPCs safely: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class ZNet_RPC_PeerInfo_Patch
    {
        /// <summary>
        /// Server-only starting point of a peer's validation. Both BuildOnce calls return
        /// immediately after the first peer. Registering before the request is sent means the
        /// timeout clock covers the whole wait for the reply.
        /// </summary>
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            ZNetPeer peer = null;
            try
            {
                if (!Plugin.ShouldRun) return;
                if (__instance == null || !__instance.IsServer()) return;

                peer = RpcHandlers.FindPeer(rpc);
                if (peer == null) return;

                // Build and cache this server's mod list and manifest once,
                // then request the peer's mod list.
                ServerModSet.BuildOnce();
                ModManifest.BuildOnce();
                try
                {
                    Plugin.Log.LogInfo(
                        "Starting mod validation for peer " + peer.m_uid + "/" +
                        (peer.m_playerName ?? "<noname>") + ": " +
                        "server manifest has " + ModManifest.Required.Count +
                        " required and " + ModManifest.Optional.Count + " optional mod(s).");
                }
                catch { }
                ModEnforcer.RegisterPending(peer);
                rpc.Invoke(RpcHandlers.RpcRequestName);
            }
            catch (Exception ex)
            {
                // Any startup failure clears the handshake and drops the peer, so it does not stay
                // connected without validation.
                Plugin.SafeLogError($"Peer validation startup failed safely: {ex}");
                if (peer != null)
                {
                    try { ModEnforcer.ClearPending(peer.m_uid); } catch { }
                    RpcHandlers.SafeDisconnect(peer);
                }
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Update")]
    internal static class ZNet_Update_Patch
    {
        /// <summary>
        /// Once set, it stays set for the session. After that, no pending handshakes or rejections
        /// are advanced.
        /// </summary>
        private static bool _disabledAfterFailure;

        private static void Postfix(ZNet __instance)
        {
            if (_disabledAfterFailure) return;

            try
            {
                if (!Plugin.ShouldRun) return;
                if (__instance == null || !__instance.IsServer()) return;
                ModEnforcer.TickTimeouts();
            }
            catch (Exception ex)
            {
                _disabledAfterFailure = true;
                Plugin.SafeLogError($"Timeout processing failed and was disabled to protect ZNet's main loop: {ex}");
            }
        }
    }

    internal static class RpcHandlers
    {
        // Handles a handshake request arriving on either side. The client
        // answers with its own mod set; the server forwards that reply with
        // the originating peer resolved from the RPC connection.

        public static void OnRequest(ZRpc rpc)
        {
            try
            {
                if (!Plugin.ShouldRun || rpc == null) return;

                // Answer with this machine's detected mod set.
                ServerModSet.BuildOnce();
                ZPackage payload = new ZPackage();
                ServerModSet.WriteTo(payload);
                rpc.Invoke(RpcReplyName, payload);
            }
            catch (Exception ex)
            {
                Plugin.SafeLogError($"OnRequest reply failed safely: {ex}");
            }
        }

        /// <summary>
        /// Server only. A list that cannot be read is rejected as an incompatible handshake instead
        /// of being treated as empty.
        /// </summary>
        public static void OnReply(ZRpc rpc, ZPackage pkg)
        {
            ZNetPeer peer = null;
            try
            {
                if (!Plugin.ShouldRun) return;
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

                peer = FindPeer(rpc);
                if (peer == null) return;

                Dictionary<string, ModFingerprint> clientMods;
                try
                {
                    clientMods = ServerModSet.ReadFrom(pkg);
                }
                catch (Exception ex)
                {
                    Plugin.SafeLogError(
                        $"Failed to deserialize client mod list from {peer.m_uid}: {ex.Message}");
                    ModEnforcer.Reject(peer,
                        "incompatible or malformed mod-list handshake. Update MiviTra to the server's version.");
                    return;
                }

                // Log receipt of the client's mod list before validating it.
                try
                {
                    Plugin.Log.LogInfo(
                        "Received mod list from peer " + peer.m_uid + "/" +
                        (peer.m_playerName ?? "<noname>") + ": client reported " +
                        clientMods.Count + " detected mod(s); validating now.");
                }
                catch { }

                ModEnforcer.OnReceiveClientList(peer, clientMods);
            }
            catch (Exception ex)
            {
                Plugin.SafeLogError($"Client mod validation failed safely: {ex}");
                // An unexpected failure during validation drops the peer and clears its handshake.
                if (peer != null)
                {
                    try { ModEnforcer.ClearPending(peer.m_uid); } catch { }
                    SafeDisconnect(peer);
                }
            }
        }

        /// <summary>
        /// Client only: stores the reason for display, then acknowledges it, so the server can send
        /// the kicked status without waiting for its timeout.
        /// </summary>
        public static void OnReject(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                if (!Plugin.ShouldRun || pkg == null || rpc == null) return;
                if (ZNet.instance != null && ZNet.instance.IsServer()) return;
                RejectionDisplay.SetReason(pkg.ReadString());
                rpc.Invoke(RpcRejectAckName);
            }
            catch (Exception ex)
            {
                Plugin.SafeLogError($"Detailed rejection reception failed safely: {ex}");
            }
        }

        public static void OnRejectAck(ZRpc rpc)
        {
            try
            {
                if (!Plugin.ShouldRun || rpc == null) return;
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                ZNetPeer peer = FindPeer(rpc);
                if (peer != null) ModEnforcer.AcknowledgeRejection(peer);
            }
            catch (Exception ex)
            {
                Plugin.SafeLogError($"Detailed rejection acknowledgement failed safely: {ex}");
            }
        }

        /// <summary>
        /// Linear scan that matches by reference to the RPC object. It returns null once the peer
        /// has left the peer list.
        /// </summary>
        public static ZNetPeer FindPeer(ZRpc rpc)
        {
            if (rpc == null || ZNet.instance == null) return null;
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer candidate = peers[i];
                if (candidate != null && candidate.m_rpc == rpc) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Sends the Disconnect request first, then closes the connection. Each step swallows its
        /// own errors, so a failed request does not prevent the close.
        /// </summary>
        public static void SafeDisconnect(ZNetPeer peer)
        {
            if (peer == null) return;
            try
            {
                // Ask the client to disconnect before the transport is closed.
                peer.m_rpc?.Invoke("Disconnect");
            }
            catch { }
            try { ZNet.instance?.Disconnect(peer); }
            catch { }
        }

        /// <summary>
        /// These names must match on server and client, or the handlers are never called and the
        /// handshake times out.
        /// </summary>
        public const string RpcRequestName = "FuriousAC_Request";
        public const string RpcReplyName = "FuriousAC_Reply";
        public const string RpcRejectName = "FuriousAC_Reject";
        public const string RpcRejectAckName = "FuriousAC_RejectAck";
    }
}
