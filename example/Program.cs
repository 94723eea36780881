// The start: plays the host's part (the plugin loader and the game server) so the plugin runs.
// dotnet run --project example -- <server-folder> [steamId ...]
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using WhitelistRemove;

if (args.Length == 0) { Console.Error.WriteLine("usage: dotnet run --project example -- <server-folder> [steamId ...]"); return 1; }
string serverFolder = Path.GetFullPath(args[0]);
// Both paths must be set before the plugin is created, because its base class opens the .cfg file
// under ConfigPath in its constructor.
BepInEx.Paths.ConfigPath = Path.Combine(serverFolder, "BepInEx", "config");
Utils.SaveDataPath = serverFolder;

WhitelistRemovePlugin plugin = MonoBehaviour.AddComponent<WhitelistRemovePlugin>();
// ZNet's Awake copies StartAsServer, and AddComponent runs Awake, so the flag must be set before
// the ZNet is created.
ZNet.StartAsServer = true;
ZNet network = MonoBehaviour.AddComponent<ZNet>();
for (int i = 1; i < args.Length; i++)
{
    // Each steam id after the folder becomes a connected peer: it gets a uid from the handshake
    // call, then a non-zero character id equal to its argument index.
    var peer = new ZNetPeer(new NamedSocket(args[i]));
    network.GetPeers().Add(peer);
    network.RPC_PeerInfo(peer.m_rpc);
    network.RPC_CharacterID(peer.m_rpc, new ZDOID(i));
}

Console.WriteLine("Server running; press Enter to stop.");
Task<string> stop = Task.Run(Console.ReadLine);
var clock = Stopwatch.StartNew();
// Polls for Enter every 100 ms, and each pass steps one frame by the real time since the last one,
// so coroutine waits follow the wall clock.
while (!stop.Wait(100))
{
    MonoBehaviour.StepFrame((float)clock.Elapsed.TotalSeconds);
    clock.Restart();
}

// ToArray takes a copy, since Disconnect removes each peer from the list being walked.
foreach (ZNetPeer peer in network.GetPeers().ToArray()) network.Disconnect(peer);
MonoBehaviour.Destroy(network);
MonoBehaviour.Destroy(plugin);
return 0;
