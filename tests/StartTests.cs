/*
 * Checks that starting the dedicated server with the plugin logs its load line, writes its config
 * file with the Server section and timeout, registers the chars admin module, patches the listed
 * ZNet methods under the plugin's Guid, and leaves server-side mode active.
 */
using System.IO;
using Elralix.Admin;
using HarmonyLib;
using Xunit;

namespace IxdaRen.Tests
{
    public class StartTests
    {
        // S1: loaded before the game, as BepInEx does; the dedicated server then runs with the plugin's patches.
        [Fact]
        public void PluginStartsOnTheDedicatedServer()
        {
            Host.Fresh();
            Host.StartServer();

            Assert.Contains("IxdaRen 0.2.1 loaded: копий 25", Host.LoadLog);
            string cfg = File.ReadAllText(Path.Combine(Host.Root, "BepInEx", "config", "elralix.Characters.cfg"));
            Assert.Contains("[Server]", cfg);
            Assert.Contains("ServerCopyTimeoutSeconds = 30", cfg);
            Assert.Contains("chars", AdminRegistry.Shared.Modules());
            // Each of these ZNet methods must list the plugin's Guid among its Harmony patch
            // owners.
            foreach (string method in new[] { "OnNewConnection", "SendPeerInfo", "RPC_PeerInfo", "Disconnect", "SaveWorld" })
            {
                Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNet), method)).Owners);
            }
            Assert.True(ServerSide.Active);
        }
    }
}
