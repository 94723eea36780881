/*
 * Turns connected peers and text tokens into 64-bit Steam numbers, and writes text files through a
 * temporary sibling file. OnlineSnapshot hands each peer to PlatformId. PlatformId strips any port
 * from the socket host name and parses the rest with the same rules it uses for whitelist and
 * config tokens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace WhitelistRemove
{
    internal static class OnlineSnapshot
    {
        /// <summary>
        /// Skips null peers, peers with uid 0 and host names that don't parse. Any failure is
        /// rethrown wrapped in InvalidOperationException.
        /// </summary>
        internal static HashSet<ulong> GetOnlineSteamIds(ZNet network)
        {
            HashSet<ulong> online = new HashSet<ulong>();
            try
            {
                List<ZNetPeer> peers = network.GetPeers();
                for (int i = 0; i < peers.Count; i++)
                {
                    ZNetPeer peer = peers[i];
                    if (peer == null || peer.m_uid == 0) continue;
                    if (PlatformId.TryGetSteamId(peer, out ulong steamId)) online.Add(steamId);
                }
            }
            catch (Exception exception) { throw new InvalidOperationException("Could not identify connected players.", exception); }
            return online;
        }
    }

    internal static class PlatformId
    {
        /// <summary>
        /// Strips an optional "V_" prefix and then an optional "Steam_" prefix, in that order and
        /// ignoring case. What remains must be bare nonzero digits. " v_Steam_42 " gives 42, while
        /// "Steam_V_42" fails because "V_42" is left.
        /// </summary>
        internal static bool TryGetSteamNumber(string value, out ulong steamId)
        {
            steamId = 0;
            if (string.IsNullOrWhiteSpace(value)) return false;
            string trimmed = value.Trim();
            if (trimmed.StartsWith("V_", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed.Substring(2);
            if (trimmed.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed.Substring(6);
            return ulong.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out steamId) && steamId != 0;
        }

        internal static string ToVanillaToken(ulong steamId)
        {
            return "V_" + steamId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Cuts the host name at its first colon, so "42:2456" parses as 42.
        /// </summary>
        internal static bool TryGetSteamId(ZNetPeer peer, out ulong steamId)
        {
            steamId = 0;
            if (peer?.m_socket == null) return false;
            string host = peer.m_socket.GetHostName()?.Trim() ?? "";
            int port = host.IndexOf(':');
            if (port >= 0) host = host.Substring(0, port).Trim();
            return TryGetSteamNumber(host, out steamId);
        }
    }

    internal static class FileIoRetry
    {
        internal const int MaxRetries = 3;
        internal const float RetryDelaySeconds = 0.2f;

        /// <summary>
        /// If the target exists, File.Replace swaps the temp file in and keeps the old content as
        /// path + ".bak". Otherwise the temp file is moved into place.
        /// </summary>
        internal static void AtomicWriteText(string path, string content)
        {
            string directory = Path.GetDirectoryName(path) ?? ".";
            Directory.CreateDirectory(directory);
            string temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, content, Encoding.UTF8);
            if (File.Exists(path)) File.Replace(temporaryPath, path, path + ".bak", true);
            else File.Move(temporaryPath, path);
        }
    }
}
