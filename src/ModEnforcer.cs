/*
 * Tracks each connecting peer through two server-side state tables keyed by peer uid. The first is
 * a pending handshake that waits for the client's mod list. The second is a pending rejection that
 * sends a readable reason, then the kicked status, then closes the connection. The patches
 * register a peer when they send the request, and ZNet's update loop drives TickTimeouts. The
 * reply and acknowledgement RPCs call OnReceiveClientList and AcknowledgeRejection. Validation
 * compares the client's reported fingerprints with the cached manifest, and in audit-only mode
 * every rejection is only logged.
 */
using System;
using System.Collections.Generic;

namespace MiviTra
{
    /// <summary>
    /// Central server-side enforcement logic.
    /// Rejects peers that do not complete the mod-list handshake or whose
    /// mod set does not match the server's. Validation is strict: GUID,
    /// version and file hash must all match the server's manifest.
    /// </summary>
    internal static class ModEnforcer
    {
        /// <summary>
        /// A value type, so a copy read out of the dictionary must be written back under the same
        /// uid for a change to count.
        /// </summary>
        private struct PendingHandshake
        {
            public ZNetPeer Peer;
            public DateTime SentAt;
            /// <summary>
            /// Counts re-sends only; the first request is not counted, so 0 means only the original
            /// request has gone out.
            /// </summary>
            public int Attempts;
        }

        // PeerInfoSent is not proof of receipt. A peer can drop packets or fail
        // to answer, so every pending entry carries an absolute deadline; the
        // handshake is re-sent at most HandshakeRetries times and never forever.
        private static readonly Dictionary<long, PendingHandshake> PendingHandshakes =
            new Dictionary<long, PendingHandshake>();

        /// <summary>
        /// ReasonSentAt starts the wait for the client's acknowledgement. ErrorSent and ErrorSentAt
        /// start the second wait, which ends in the disconnect.
        /// </summary>
        private struct PendingRejection
        {
            public ZNetPeer Peer;
            public DateTime ReasonSentAt;
            public DateTime ErrorSentAt;
            public bool ErrorSent;
        }

        // The client needs one handshake to receive the visible reason before
        // the terminal disconnect status. The timeout makes acknowledgement an
        // optimization, not a hard dependency for legacy/incompatible clients.
        private static readonly Dictionary<long, PendingRejection> PendingRejections =
            new Dictionary<long, PendingRejection>();
        /// <summary>
        /// If no acknowledgement arrives, the kicked status is sent this long after the reason
        /// anyway.
        /// </summary>
        private static readonly TimeSpan RejectionAckTimeout = TimeSpan.FromSeconds(1.5);
        /// <summary>
        /// Gap between sending the kicked status and closing the connection, so the status goes out
        /// before the peer is dropped.
        /// </summary>
        private static readonly TimeSpan DisconnectFlushDelay = TimeSpan.FromSeconds(0.35);

        /// <summary>
        /// Starts or restarts the handshake clock. A second call for the same uid overwrites the
        /// entry and resets Attempts to zero.
        /// </summary>
        public static void RegisterPending(ZNetPeer peer)
        {
            if (peer == null) return;
            PendingHandshakes[peer.m_uid] = new PendingHandshake
            {
                Peer = peer,
                SentAt = DateTime.UtcNow,
                Attempts = 0
            };
        }

        /// <summary>
        /// Runs on every server update. Rejections are advanced first. Then handshakes whose wait
        /// exceeds KickTimeoutSeconds are gathered into a separate list, because the loop below
        /// writes to and removes from the dictionary.
        /// </summary>
        public static void TickTimeouts()
        {
            TickPendingRejections();
            if (PendingHandshakes.Count == 0) return;

            TimeSpan timeout = TimeSpan.FromSeconds(Plugin.KickTimeoutSeconds.Value);
            DateTime now = DateTime.UtcNow;
            List<long> dueHandshakes = new List<long>();
            foreach (KeyValuePair<long, PendingHandshake> pending in PendingHandshakes)
            {
                if (now - pending.Value.SentAt > timeout) dueHandshakes.Add(pending.Key);
            }

            foreach (long uid in dueHandshakes)
            {
                PendingHandshake pending;
                // Re-read the entry so the latest copy is used, and skip it if it has already been
                // removed.
                if (!PendingHandshakes.TryGetValue(uid, out pending)) continue;

                // Retry while under the budget; reject only once the budget is spent.
                // The deadline restarts per attempt, so the total wait is bounded
                // by KickTimeoutSeconds * (HandshakeRetries + 1).
                if (pending.Attempts < Plugin.HandshakeRetries.Value)
                {
                    // Example: with KickTimeoutSeconds 10 and HandshakeRetries 2, a silent peer is
                    // re-asked at the first tick after about 10s and again after about 20s, and is
                    // rejected after about 30s.
                    pending.Attempts++;
                    pending.SentAt = now;
                    PendingHandshakes[uid] = pending;
                    try
                    {
                        // Logging failures are swallowed so they cannot stop the re-send.
                        Plugin.Log.LogWarning(
                            "No mod-list reply from " + Describe(pending.Peer) +
                            $" after {Plugin.KickTimeoutSeconds.Value:0.#}s; retry " +
                            $"{pending.Attempts}/{Plugin.HandshakeRetries.Value}.");
                    }
                    catch { }
                    try
                    {
                        // Uses the same request as the first handshake, so the client answers it
                        // the same way. With a null m_rpc nothing is sent, and the peer simply
                        // waits out another timeout.
                        pending.Peer.m_rpc?.Invoke(RpcHandlers.RpcRequestName);
                    }
                    catch (Exception ex)
                    {
                        // A failed retry send never earns more time: reject now.
                        PendingHandshakes.Remove(uid);
                        Reject(pending.Peer, "No se pudo repetir la validación de mods: " + ex.Message);
                    }
                    // Skips the final rejection below while retries remain.
                    continue;
                }

                // Removing the entry first stops the next tick from handling this peer again.
                PendingHandshakes.Remove(uid);
                Reject(pending.Peer,
                    $"El cliente no respondió a la validación en {Plugin.KickTimeoutSeconds.Value:0.#} segundos. " +
                    "MiviTra puede estar ausente o ser incompatible.");
            }
        }

        /// <summary>
        /// The reply clears the handshake deadline whether or not the list passes, so a peer that
        /// answered is never timed out. clientMods must not be null, because Validate and the log
        /// line dereference it.
        /// </summary>
        public static void OnReceiveClientList(ZNetPeer peer, Dictionary<string, ModFingerprint> clientMods)
        {
            if (peer == null) return;
            PendingHandshakes.Remove(peer.m_uid);

            List<string> problems = Validate(clientMods);
            if (problems.Count == 0)
            {
                if (Plugin.LogAcceptedConnections.Value)
                {
                    try { Plugin.Log.LogInfo($"Peer {Describe(peer)} mod set OK ({clientMods.Count} mods)."); } catch { }
                }
                return;
            }

            // Formatted once so the audit log and the rejection reason show the same bounded text.
            string reason = FormatProblems(problems);
            if (IsAuditOnly)
            {
                try
                {
                    Plugin.Log.LogWarning(
                        "Audit-only: would reject peer " + Describe(peer) +
                        " - " + $"{problems.Count} mod problem(s): {reason}");
                }
                catch { }
                return;
            }

            try
            {
                Plugin.Log.LogWarning($"Kicking peer {Describe(peer)} - {problems.Count} mod problem(s): {reason}");
            }
            catch { }
            BeginRejection(peer, reason);
        }

        /// <summary>
        /// Rejection entry point with a caller-supplied reason, used for timeouts, failed re-sends
        /// and unreadable replies. It applies the same audit-only gate as OnReceiveClientList.
        /// </summary>
        public static void Reject(ZNetPeer peer, string reason)
        {
            if (peer == null) return;
            PendingHandshakes.Remove(peer.m_uid);

            if (IsAuditOnly)
            {
                try { Plugin.Log.LogWarning("Audit-only: would reject peer " + Describe(peer) + " - " + reason); }
                catch { }
                return;
            }

            try { Plugin.Log.LogWarning("Kicking peer " + Describe(peer) + " - " + reason); }
            catch { }
            BeginRejection(peer, reason);
        }

        /// <summary>
        /// The client has confirmed it received the reason, so the kicked status goes out now
        /// instead of after RejectionAckTimeout. The disconnect still waits DisconnectFlushDelay in
        /// TickPendingRejections. Unknown peers and repeated acknowledgements change nothing,
        /// because SendKickStatus returns early once ErrorSent is set.
        /// </summary>
        public static void AcknowledgeRejection(ZNetPeer peer)
        {
            try
            {
                if (peer == null) return;
                PendingRejection pending;
                if (!PendingRejections.TryGetValue(peer.m_uid, out pending)) return;
                SendKickStatus(ref pending);
                // SendKickStatus changed a local copy, so the copy is stored back.
                PendingRejections[peer.m_uid] = pending;
            }
            catch (Exception ex)
            {
                Plugin.SafeLogError($"Rejection acknowledgement failed safely: {ex}");
            }
        }

        /// <summary>
        /// Clears only handshake state; any pending rejection for the same uid is kept.
        /// </summary>
        public static void ClearPending(long uid)
        {
            try { PendingHandshakes.Remove(uid); }
            catch { }
        }

        /// <summary>
        /// Records the rejection before sending the reason. If the send fails, the tick still sends
        /// the kicked status after the timeout and then disconnects. A second call for the same
        /// peer replaces the entry and restarts both timers.
        /// </summary>
        private static void BeginRejection(ZNetPeer peer, string reason)
        {
            try
            {
                if (peer == null) return;
                string sanitized = SanitizeReason(reason);

                // ERROR_KICKED is vanilla's terminal status and Valheim can
                // suppress the client's connecting timeout after receiving it.
                // The mod-specific reason arrives first in a separate packet,
                // so no custom ZNetPeer state, flag, or ZDO persistence is used.
                PendingRejections[peer.m_uid] = new PendingRejection
                {
                    Peer = peer,
                    ReasonSentAt = DateTime.UtcNow,
                    ErrorSentAt = DateTime.MinValue,
                    ErrorSent = false
                };

                try
                {
                    ZPackage payload = new ZPackage();
                    payload.Write(sanitized);
                    peer.m_rpc?.Invoke(RpcHandlers.RpcRejectName, payload);
                }
                catch (Exception ex)
                {
                    // Only logged; the recorded entry lets the timed path finish the rejection.
                    Plugin.SafeLogError("Could not send the detailed rejection reason; fallback will be used: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                Plugin.SafeLogError($"Could not schedule rejection safely: {ex}");
                // Reached only if recording the entry failed, so the peer is dropped at once with
                // no reason shown.
                SafeDisconnect(peer);
            }
        }

        /// <summary>
        /// Example without an acknowledgement: the reason is sent at 0s, the status at the first
        /// tick at or after 1.5s, and the disconnect at the first tick at or after about 1.85s. The
        /// status and the disconnect never happen in the same tick, because ErrorSentAt is later
        /// than now.
        /// </summary>
        private static void TickPendingRejections()
        {
            if (PendingRejections.Count == 0) return;
            DateTime now = DateTime.UtcNow;
            // Iterates a copy of the keys because entries are removed inside the loop.
            foreach (long uid in new List<long>(PendingRejections.Keys))
            {
                PendingRejection pending;
                if (!PendingRejections.TryGetValue(uid, out pending)) continue;
                try
                {
                    if (!pending.ErrorSent && now - pending.ReasonSentAt >= RejectionAckTimeout)
                    {
                        SendKickStatus(ref pending);
                        PendingRejections[uid] = pending;
                    }

                    if (pending.ErrorSent && now - pending.ErrorSentAt >= DisconnectFlushDelay)
                    {
                        PendingRejections.Remove(uid);
                        SafeDisconnect(pending.Peer);
                    }
                }
                catch (Exception ex)
                {
                    // A failing entry is dropped and its peer disconnected, so the same error
                    // cannot repeat on every tick.
                    PendingRejections.Remove(uid);
                    Plugin.SafeLogError($"Deferred rejection failed safely: {ex}");
                    SafeDisconnect(pending.Peer);
                }
            }
        }

        /// <summary>
        /// Can be called more than once safely. The finally block marks the status as sent even
        /// when the peer or its RPC is null or Invoke throws. That starts the flush timer, so the
        /// peer is still disconnected.
        /// </summary>
        private static void SendKickStatus(ref PendingRejection pending)
        {
            if (pending.ErrorSent) return;
            try
            {
                pending.Peer?.m_rpc?.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorKicked);
            }
            catch (Exception ex)
            {
                Plugin.SafeLogError("Could not send ErrorKicked status safely: " + ex.Message);
            }
            finally
            {
                pending.ErrorSent = true;
                pending.ErrorSentAt = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Works in three passes. Required mods must be present and match exactly. Optional mods
        /// are checked only when present. Any GUID found in neither manifest list is unauthorized.
        /// Example: a matching required mod, an optional mod with a different hash and one extra
        /// mod give two problems. An invalid manifest yields a single problem, so every client
        /// fails.
        /// </summary>
        private static List<string> Validate(Dictionary<string, ModFingerprint> client)
        {
            List<string> problems = new List<string>();
            if (!ModManifest.IsValid)
            {
                problems.Add("El manifiesto de mods del servidor no es válido. Contacta a un administrador.");
                return problems;
            }

            foreach (ModFingerprint expected in ModManifest.Required.Values)
            {
                ModFingerprint actual;
                if (!client.TryGetValue(expected.Guid, out actual))
                {
                    problems.Add("Falta el mod obligatorio " + expected.Guid + " v" + expected.Version + ".");
                    continue;
                }
                CompareExact(expected, actual, problems);
            }

            foreach (ModFingerprint expected in ModManifest.Optional.Values)
            {
                ModFingerprint actual;
                if (client.TryGetValue(expected.Guid, out actual)) CompareExact(expected, actual, problems);
            }

            // This membership test uses the manifest dictionaries, which ignore GUID case.
            foreach (ModFingerprint actual in client.Values)
            {
                bool required = ModManifest.Required.ContainsKey(actual.Guid);
                bool optional = ModManifest.Optional.ContainsKey(actual.Guid);
                if (!required && !optional)
                {
                    problems.Add("Mod no autorizado: " + actual.Guid + " v" + actual.Version + ".");
                }
            }

            return problems;
        }

        /// <summary>
        /// The version is compared first, and a version mismatch returns early, so each mod adds at
        /// most one problem. Both the version and the hash comparisons ignore case.
        /// </summary>
        private static void CompareExact(ModFingerprint expected, ModFingerprint actual, List<string> problems)
        {
            if (!string.Equals(expected.Version, actual.Version, StringComparison.OrdinalIgnoreCase))
            {
                problems.Add("Versión incorrecta de " + expected.Guid +
                    ". Instalada: " + actual.Version + ". Requerida: " + expected.Version + ".");
                return;
            }

            // Content verification is the authoritative check. Same version with
            // different bytes may still be malicious and is rejected here.
            if (!string.Equals(expected.Sha256, actual.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                problems.Add("El archivo de " + expected.Guid + " v" + expected.Version +
                    " no coincide con el requerido por el servidor.");
            }
        }

        /// <summary>
        /// Example: 12 problems with MaxDisplayedProblems 5 give the first five lines joined by
        /// newlines plus one summary line counting the 7 not shown. A setting of zero or less is
        /// raised to 1.
        /// </summary>
        private static string FormatProblems(List<string> problems)
        {
            // A bounded, readable message avoids huge Valheim disconnect dialogs
            // and prevents a malformed/unbounded client list from amplifying work.
            int maxShown = Math.Max(1, Plugin.MaxDisplayedProblems.Value);
            List<string> shown = problems.Count > maxShown ? problems.GetRange(0, maxShown) : problems;
            string reason = string.Join("\n", shown);
            if (problems.Count > maxShown)
            {
                reason += $"\n... y {problems.Count - maxShown} problema(s) más.";
            }
            return reason;
        }

        /// <summary>
        /// The 800-character limit counts characters that are kept, and trimming happens after the
        /// cap, so the result can be shorter. Newlines survive, so the lines from FormatProblems
        /// stay separate; carriage returns and tabs are dropped. Input that is empty after cleaning
        /// gets the default text.
        /// </summary>
        private static string SanitizeReason(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Conexión rechazada por MiviTra.";

            // Strip angle brackets and control characters (except newlines)
            // and cap the text at 800 characters.
            try
            {
                List<char> cleaned = new List<char>(Math.Min(value.Length, 800));
                foreach (char ch in value)
                {
                    if (cleaned.Count >= 800) break;
                    if (ch == '<' || ch == '>') continue;
                    if (char.IsControl(ch) && ch != '\n') continue;
                    cleaned.Add(ch);
                }

                string result = new string(cleaned.ToArray()).Trim();
                return result.Length == 0 ? "Conexión rechazada por MiviTra." : result;
            }
            catch
            {
                return "Conexión rechazada por MiviTra.";
            }
        }


        /// <summary>
        /// Closes through ZNet only, without the Disconnect RPC that RpcHandlers.SafeDisconnect
        /// sends first.
        /// </summary>
        private static void SafeDisconnect(ZNetPeer peer)
        {
            try
            {
                if (peer != null) ZNet.instance?.Disconnect(peer);
            }
            catch (Exception ex)
            {
                Plugin.SafeLogError("Peer disconnect failed safely: " + ex.Message);
            }
        }

        /// <summary>
        /// Any value other than AuditOnly, in any letter case, means rejections are enforced.
        /// </summary>
        private static bool IsAuditOnly
        {
            get { return string.Equals(Plugin.EnforcementMode.Value, "AuditOnly", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Formats a peer as uid/name for log lines.
        /// </summary>
        private static string Describe(ZNetPeer peer)
        {
            return peer == null ? "<null>" : peer.m_uid + "/" + (peer.m_playerName ?? "<noname>");
        }
    }
}
