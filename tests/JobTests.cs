/*
 * Drives the plugin through TestServer and checks the files it leaves behind. These are the .cfg
 * settings written on load, the whitelist pruned of ids last seen longer ago than the threshold
 * (with a .bak copy and a removal log), and the ids kept through the bypass list and the admin
 * list. They also cover the last-seen stamps taken when players join, leave and the session ends,
 * and the files left untouched when the plugin is off or its input is bad. Each test gets its own
 * temporary folder, and time comes from real Unix seconds and from frames stepped by hand.
 */
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace WhitelistRemove.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Old is 1000 seconds before the class loads, well past the 100-second threshold that
        /// several tests set.
        /// </summary>
        private static readonly long Old = TestServer.Now - 1000;

        [Fact]
        public void LoadingWritesTheSettingsAndUsesTheValuesAlreadyInTheFile()
        {
            // Only the whitelist name is given in the file, so the other settings must appear at
            // their defaults while that one keeps other.txt.
            using var server = new TestServer("[02 - Whitelist]\nWhitelistFileName = other.txt\n");
            File.WriteAllText(Path.Combine(server.Folder, "other.txt"), "11\n");
            server.Start();
            string cfg = File.ReadAllText(server.CfgPath);
            foreach (string line in new[] { "Enable = true", "WhitelistFileName = other.txt", "ScanIntervalSeconds = 900", "InactiveThresholdSeconds = 259200", "BypassSteamIds = ", "BypassAdmins = true" })
                Assert.Contains(line, cfg);
            // Ids from the scanned whitelist are added to the history, so 11 shows up only if
            // other.txt, and not the default file, was read.
            Assert.Contains(11UL, server.Seen().Keys);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AServerSessionScansAtOnceAndAClientsDoesNot(bool isServer)
        {
            using var server = new TestServer(whitelist: "11\n");
            server.Start(isServer);
            // Only a server session scans on start, so the history file exists only in that case.
            Assert.Equal(isServer, File.Exists(server.LastSeenPath));
        }

        [Fact]
        public void EntriesSeenLongerAgoThanTheThresholdAreRemoved()
        {
            // Comment lines, a blank line, a non-numeric name and an id followed by text must all
            // be handled.
            string whitelist = "// comment\n# comment\n\nSomeName\n11\n22\n33 old friend\n";
            using var server = new TestServer("[03 - Scan]\nInactiveThresholdSeconds = 100\n", whitelist,
                TestServer.History(("11", TestServer.Now - 10), ("33", Old), ("44", Old)));
            server.Start();
            // With a threshold of 100, 11 (seen 10 s ago) stays and 33 (seen 1000 s ago) is
            // removed along with its trailing text, while the comments and the name stay as they
            // were.
            Assert.Equal(whitelist.Replace("33 old friend\n", ""), File.ReadAllText(server.WhitelistPath));
            Assert.Equal(whitelist, File.ReadAllText(server.WhitelistPath + ".bak"));
            Assert.Contains("removed steamid=33 reason=inactive", File.ReadAllText(server.RemovedLogPath));
            // 22, which has no history, is kept and stamped, and 44, which appears only in the
            // history, is dropped from it.
            Assert.Equal(new ulong[] { 11, 22 }, server.Seen().Keys.OrderBy(id => id));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BypassedIdsAreKeptAndAdminsWhileBypassAdminsIsOn(bool bypassAdmins)
        {
            // The bypass list mixes the V_ and Steam_ prefixes, and 33 comes after a #, so it is
            // not kept. The admin file lists V_44, so 44 is kept only while BypassAdmins is on.
            using var server = new TestServer("[03 - Scan]\nInactiveThresholdSeconds = 100\n[04 - Bypass]\nBypassSteamIds = V_11, Steam_22 #33\nBypassAdmins = " + bypassAdmins + "\n",
                "11\n22\n33\n44\n", TestServer.History(("11", Old), ("22", Old), ("33", Old), ("44", Old)));
            File.WriteAllText(Path.Combine(server.Folder, "adminlist.txt"), "V_44\n");
            server.Start();
            Assert.Equal(bypassAdmins ? "11\n22\n44\n" : "11\n22\n", File.ReadAllText(server.WhitelistPath));
        }

        [Fact]
        public void HandshakeEnteringLeavingAndTheSessionsEndStampPlayers()
        {
            using var server = new TestServer();
            server.Start();
            ZNetPeer entered = server.Connect("V_11:2456", true);
            long entry = server.Seen()[11];
            server.Connect("22", false);
            ZNetPeer refused = server.Connect("V_33", false);
            server.Connect("44", true);
            server.Connect("V_55", false);
            // The sleep makes later stamps land at least one Unix second after the first ones.
            Thread.Sleep(1100);
            // The file is deleted so that the next check shows whether disconnecting a peer
            // without a character writes it.
            File.Delete(server.LastSeenPath);
            server.Network.Disconnect(refused);
            Assert.False(File.Exists(server.LastSeenPath));
            server.Network.Disconnect(entered);
            Assert.True(server.Seen()[11] > entry);
            server.End();
            var seen = server.Seen();
            Assert.True(seen[44] > entry);
            Assert.Contains(22UL, seen.Keys);
            // The later file still lists 22, 33 and 55, so the plugin rewrites the whole history
            // from what it holds. Peers without a character keep older stamps than 11 and 44,
            // which were restamped on leaving and at the session's end.
            Assert.True(seen[33] < seen[11] && seen[55] < seen[44]);
        }

        [Theory]
        [InlineData("[01 - General]\nEnable = false\n", null)]
        [InlineData("[03 - Scan]\nInactiveThresholdSeconds = NaN\n", null)]
        [InlineData("", "{\"11\": ")]
        [InlineData("", "{\"11\": 1, \"12\": -1}")]
        [InlineData("", "{\"11\": 1, \"011\": 1}")]
        public void DisabledUnreadableHistoryOrBadThresholdLeaveTheFilesAlone(string cfg, string history)
        {
            // The default history has 11 seen at Unix time 1, far past any threshold, so any scan
            // that ran would remove it.
            history ??= TestServer.History(("11", 1));
            using var server = new TestServer(cfg, "11\n", history);
            server.Start();
            server.End();
            Assert.Equal("11\n", File.ReadAllText(server.WhitelistPath));
            Assert.Equal(history, File.ReadAllText(server.LastSeenPath));
        }

        [Fact]
        public void LaterScansRunEveryIntervalNeverUnderFiveSecondsAndStampOnlinePlayers()
        {
            // The interval is set to 1 second, but 22 appears only between 4.5 s and 5.5 s after
            // start, so the interval is raised to at least five seconds.
            using var server = new TestServer("[03 - Scan]\nScanIntervalSeconds = 1\n", "11\n");
            server.Start();
            server.Connect("V_22", false);
            MonoBehaviour.StepFrame(4.5f);
            Assert.DoesNotContain(22UL, server.Seen().Keys);
            MonoBehaviour.StepFrame(1f);
            Assert.Contains(22UL, server.Seen().Keys);
        }
    }
}
