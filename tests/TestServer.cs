/*
 * Gives each test a throwaway server folder, optionally seeded with a .cfg, a whitelist and a
 * history, and plays the host's part against it. Start points the static config and save-data
 * paths at that folder, then creates the plugin before a ZNet, and Connect then runs the handshake
 * on the ZNet that Start made. Because those paths and the coroutine list are static, tests run
 * one at a time. End can run more than once, since Dispose calls it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using WhitelistRemove;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WhitelistRemove.Tests
{
    /// <summary>A fresh server folder, and the host's part: loads the plugin, wakes a ZNet, connects players.</summary>
    internal sealed class TestServer : IDisposable
    {
        internal readonly string Folder = Directory.CreateTempSubdirectory("whitelist-").FullName;
        private WhitelistRemovePlugin _plugin;
        internal ZNet Network;

        internal TestServer(string cfg = "", string whitelist = null, string history = null)
        {
            // Creating the WhitelistRemove folder also creates the config folder above it, so the
            // .cfg and the history can be written before the plugin starts.
            Directory.CreateDirectory(Path.GetDirectoryName(LastSeenPath));
            // An empty cfg writes no file, so the plugin starts from its defaults.
            if (cfg.Length > 0) File.WriteAllText(CfgPath, cfg);
            if (whitelist != null) File.WriteAllText(WhitelistPath, whitelist);
            if (history != null) File.WriteAllText(LastSeenPath, history);
        }

        internal string ConfigFolder => Path.Combine(Folder, "BepInEx", "config");
        internal string CfgPath => Path.Combine(ConfigFolder, "caldebex.WhitelistRemove.cfg");
        internal string LastSeenPath => Path.Combine(ConfigFolder, "WhitelistRemove", "lastseen.json");
        internal string RemovedLogPath => Path.Combine(ConfigFolder, "WhitelistRemove", "removed.log");
        internal string WhitelistPath => Path.Combine(Folder, "permittedlist.txt");
        internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>History text in the form the plugin writes it.</summary>
        internal static string History(params (string id, long time)[] entries) =>
            "{\n" + string.Join(",\n", entries.Select(e => "  \"" + e.id + "\": " + e.time)) + "\n}\n";

        /// <summary>
        /// Keys are read as strings and then parsed, so a key that isn't a number makes this throw.
        /// </summary>
        internal Dictionary<ulong, long> Seen() =>
            JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(LastSeenPath)).ToDictionary(e => ulong.Parse(e.Key), e => e.Value);

        internal void Start(bool server = true)
        {
            // The paths must be set before AddComponent, because the plugin's base constructor
            // opens the .cfg file.
            BepInEx.Paths.ConfigPath = ConfigFolder;
            Utils.SaveDataPath = Folder;
            _plugin = MonoBehaviour.AddComponent<WhitelistRemovePlugin>();
            // ZNet's Awake, which AddComponent runs, reads StartAsServer, so it has to be set
            // first.
            ZNet.StartAsServer = server;
            Network = MonoBehaviour.AddComponent<ZNet>();
        }

        internal ZNetPeer Connect(string hostName, bool character)
        {
            var peer = new ZNetPeer(new NamedSocket(hostName));
            Network.GetPeers().Add(peer);
            Network.RPC_PeerInfo(peer.m_rpc);
            // Any non-zero ZDOID marks the peer as having a character; without one, m_characterID
            // stays at its default, where IsNone is true.
            if (character) Network.RPC_CharacterID(peer.m_rpc, new ZDOID(1));
            return peer;
        }

        internal void End()
        {
            // The ZNet is destroyed before the plugin, and clearing both fields makes a second End
            // do nothing.
            if (Network != null) MonoBehaviour.Destroy(Network);
            if (_plugin != null) MonoBehaviour.Destroy(_plugin);
            Network = null;
            _plugin = null;
        }

        public void Dispose()
        {
            End();
            // The folder and everything the plugin wrote into it are deleted.
            Directory.Delete(Folder, true);
        }
    }
}
