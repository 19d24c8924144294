using System;
using HarmonyLib;

namespace MiviTra
{
    /// <summary>
    /// Client side: keeps the reason that the server sent before kicking this
    /// player and shows it in the game's disconnect dialog.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
    internal static class RejectionDisplay
    {
        private static string _reason;

        public static void SetReason(string reason)
        {
            _reason = reason;
        }

        private static void Postfix(FejdStartup __instance)
        {
            try
            {
                if (!Plugin.ShouldRun || string.IsNullOrEmpty(_reason)) return;
                if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.ErrorKicked) return;
                __instance.m_connectionFailedError.text = _reason;
            }
            catch (Exception ex)
            {
                Plugin.SafeLogError($"Rejection reason display failed safely: {ex}");
            }
        }
    }
}
