using System;
using HarmonyLib;
namespace IxdaRen
{
    // Runs after ZNet.OnNewConnection: once per connection, on the server and on the client.
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    static class NewConnectionPatch
    {
        static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            try
            {
                if (peer?.m_rpc == null)
                {
                    return;
                }
                if (__instance.IsServer())
                {
                    if (ServerSide.Active)
                    {
                        ServerSide.Register(peer);
                    }
                }
                else
                {
                    ClientSide.Register(peer);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("OnNewConnection: " + ex);
            }
        }
    }

    // The client's hello goes out just before its peer info.
    [HarmonyPatch(typeof(ZNet), "SendPeerInfo")]
    static class SendPeerInfoPatch
    {
        static void Prefix(ZNet __instance, ZRpc rpc)
        {
            try
            {
                if (!__instance.IsServer())
                {
                    ClientSide.SayHello(rpc);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("SendPeerInfo: " + ex);
            }
        }
    }

    // Admission comes first: a refused peer's info is never handled by the game.
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    static class PeerInfoPatch
    {
        static bool Prefix(ZNet __instance, ZRpc rpc)
        {
            try
            {
                return !__instance.IsServer() || !ServerSide.Active || ServerSide.MayProceed(rpc);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("RPC_PeerInfo check: " + ex);
                return false;
            }
        }

        static void Postfix(ZNet __instance, ZRpc rpc)
        {
            try
            {
                if (__instance.IsServer())
                {
                    if (ServerSide.Active)
                    {
                        ServerSide.OnPeerInfo(__instance, rpc);
                    }
                }
                else
                {
                    ClientSide.OnPeerInfo();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("RPC_PeerInfo: " + ex);
            }
        }
    }

    // The server side hears of a leaving peer before the game drops it.
    [HarmonyPatch(typeof(ZNet), "Disconnect")]
    static class DisconnectPatch
    {
        static void Prefix(ZNet __instance, ZNetPeer peer)
        {
            try
            {
                if (ServerSide.Active)
                {
                    ServerSide.OnDisconnect(peer);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Disconnect: " + ex);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "SaveWorld")]
    static class SaveWorldPatch
    {
        static void Prefix()
        {
            try
            {
                if (ServerSide.Active)
                {
                    ServerSide.OnWorldSave();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("SaveWorld: " + ex);
            }
        }
    }

    // Holds the game's respawn until the server's copy of the character is in.
    [HarmonyPatch(typeof(Game), "UpdateRespawn")]
    static class UpdateRespawnPatch
    {
        static bool Prefix()
        {
            try
            {
                return ClientSide.MaySpawn();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("UpdateRespawn: " + ex);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerProfile), "Save")]
    static class ProfileSavePatch
    {
        static bool Prefix(PlayerProfile __instance, ref bool __result)
        {
            try
            {
                if (ClientSide.MaySaveLocally(__instance))
                {
                    return true;
                }
                Plugin.Log.LogInfo("save skipped: the server refused this character, " +
                    "the local file stays as it was");
                __result = false;
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Save prefix: " + ex);
                return true;
            }
        }

        static void Postfix(PlayerProfile __instance, bool __result)
        {
            try
            {
                ClientSide.OnSaved(__instance, __result);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Save postfix: " + ex);
            }
        }
    }

    // Mark-only postfixes: they only flag what the next live send should carry.
    [HarmonyPatch(typeof(Inventory), "Changed")]
    static class InventoryChangedPatch
    {
        static void Postfix(Inventory __instance)
        {
            try
            {
                ClientSide.OnInventoryChanged(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Inventory.Changed: " + ex.Message);
            }
        }
    }

    [HarmonyPatch]
    static class SkillsChangedPatch
    {
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Skills), "RaiseSkill");
            yield return AccessTools.Method(typeof(Skills), "LowerAllSkills");
            yield return AccessTools.Method(typeof(Skills), "ResetSkill");
        }

        static void Postfix(Skills __instance)
        {
            try
            {
                ClientSide.OnSkillsChanged(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Skills: " + ex.Message);
            }
        }
    }

    // ZRpc.Invoke feeds whatever the socket has at that moment, so waiting for all queued bytes
    // here also waits for the RPC that was invoked just before the disconnect RPC.
    [HarmonyPatch(typeof(ZSteamSocket), "Close")]
    static class SteamSocketClosePatch
    {
        static void Prefix(ZSteamSocket __instance)
        {
            try
            {
                ClientSide.BeforeSocketClose(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("socket close: " + ex.Message);
            }
        }
    }

    // Vanilla shows ConnectStatus() + ConnectError(): its switch has no case for this mod's
    // codes and would print a generic "connect failed" next to the localized reason.
    [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
    static class ConnectErrorPatch
    {
        static void Postfix(FejdStartup __instance)
        {
            try
            {
                string text = Texts.ForCode((int)ZNet.GetConnectionStatus());
                if (text == null || __instance.m_connectionFailedError == null)
                {
                    return;
                }
                __instance.m_connectionFailedError.text = text;
                if (__instance.m_connectionFailedPanel != null)
                {
                    __instance.m_connectionFailedPanel.SetActive(true);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("connect error text: " + ex.Message);
            }
        }
    }
}
