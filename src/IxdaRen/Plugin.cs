using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
namespace IxdaRen
{
    [BepInPlugin(Guid, "IxdaRen", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    // Every one of these registers its own connection/save/spawn handling. Listing the known
    // ones makes BepInEx refuse the second install with a readable reason.
    [BepInIncompatibility("org.bepinex.plugins.servercharacters")]
    [BepInIncompatibility("reef.characters")]
    [BepInIncompatibility("Landoria.CharacterVault")]
    [BepInIncompatibility("chazman.RunicCharacterVault")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elralix.Characters";
        public const string Version = "0.2.1";

        internal static ManualLogSource Log;
        internal static Plugin Instance;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginConfig.Bind(Config);
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Elralix.Admin.AdminChannel.Register("chars", CharsAdmin.Verbs, CharsAdmin.Handle, Log);
            Log.LogInfo("IxdaRen " + Version + " loaded: " + PluginConfig.Describe());
        }

        void Update()
        {
            try
            {
                ClientSide.Tick();
                if (ServerSide.Active)
                {
                    Elralix.Admin.AdminChannel.Tick();
                    Elralix.Admin.AdminChannel.CheckFile(Guid, "Персонажи", CharsAdmin.Handle);
                }
            }
            catch (Exception ex)
            {
                Log.LogError("client tick: " + ex);
            }
        }
    }
}
