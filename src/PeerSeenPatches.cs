using System;
using HarmonyLib;

namespace WhitelistRemove
{
    [HarmonyPatch]
    internal static class PeerSeenPatches
    {
        // ZNet.RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static void ZNet_RPC_PeerInfo_Postfix(ZNet __instance, ZRpc rpc)
        {
            // Any exception is dropped so a failure here never disturbs the connection handshake.
            try
            {
                if (__instance == null) return;
                // Clients return here, so only the server records players.
                if (!__instance.IsServer()) return;

                var peers = __instance.GetPeers();
                for (int i = 0; i < peers.Count; i++)
                {
                    var peer = peers[i];
                    if (peer == null) continue;
                    // Only the peer whose connection sent this message is handled; the first match
                    // ends the loop whichever way it goes.
                    if (peer.m_rpc != rpc) continue;

                    // The shared peer parser drops a ":port" suffix and takes bare numbers and the V_
                    // and Steam_ forms; a missing socket, an empty host name or zero gives no ID.
                    if (PlatformId.TryGetSteamId(peer, out ulong steamId))
                    {
                        SeenStore.SetLastSeen(steamId, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    }

                    return;
                }
            }
            catch
            {
                // swallow
            }
        }
    }
}
