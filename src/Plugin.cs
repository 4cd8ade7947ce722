/*
 * Sets up the mod when the plugin loads, in a fixed order: logging, old files, the runner, the
 * config layout with its sections moved, the compatibility registration, assets, and the list of
 * modules, which then get one refresh. A config change at runtime is handled at the end of the
 * frame: the layout refreshes, the modules refresh, and the host passes the shared settings on. A
 * second end-of-frame step runs the compatibility check and refreshes the modules again.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BestiaryRedux.Compat;
using BestiaryRedux.Core;
using BestiaryRedux.Enemies.HoarderBug;
using BestiaryRedux.Enemies.HoarderBug.Nest;
using BestiaryRedux.Enemies.Leviathan;
using BestiaryRedux.ItemUse;
using BestiaryRedux.Net;

namespace BestiaryRedux
{
    [BepInPlugin("com.github.dordavex.bestiaryredux", "BestiaryRedux", "1.0.0")]
    [BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("BMX.LobbyCompatibility", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance;

        void Awake()
        {
            Instance = this;
            Log.Init(Logger);

            OldNames.CopyOldFiles(Config);

            // The runner needs to be in the scene before anything else starts (it could be needed right away).
            Runner.Create();

            ConfigLayout.Begin(Config);
            ConfigLayout.MoveSection("2. Hoarding Bug", "3. Hoarding Bug");
            ConfigLayout.MoveSection("2.1 Hoarding Bug Items", "3.1 Hoarding Bug Items");
            ConfigLayout.MoveSection("3. Hoarding Bug Nest", "4. Hoarding Bug Nest");
            ConfigLayout.MoveSection("4. Earth Leviathan", "2. Earth Leviathan");

            ModConfig.Load();
            // Each section loads inside a catch, so a failing section only logs an error and the
            // rest of Awake still runs.
            LoadConfig("Earth Leviathan", LeviathanConfig.Load);
            LoadConfig("Hoarding Bug", HoarderBugConfig.Load);
            ConfigLayout.Finish();

            LobbyCompatibility.Register();

            Bundle.Load();
            NestChunks.Register();

            // NetworkModule's constructor stores itself as the instance that OnConfigChanged runs
            // through.
            ModuleRegistry.Add(() => new NetworkModule());
            ModuleRegistry.Add(() => new ItemUseModule());
            ModuleRegistry.Add(() => new WeaponDamage());
            ModuleRegistry.Add(() => new HoarderBugItemUse());
            ModuleRegistry.Add(() => new HoarderBugHoldAtNest());
            ModuleRegistry.Add(() => new NestModule());
            ModuleRegistry.Add(() => new LeviathanModule());
            ModuleRegistry.Refresh();

            // changing a config value at runtime enables or disables the entries that depend on it
            Config.SettingChanged += (_, _) =>
            {
                if (ConfigLayout.Busy) return;
                // OnConfigChanged sends only on the host, and only when the shared settings'
                // snapshot differs from the last one seen, so a change to an unshared setting
                // sends nothing.
                Runner.EndOfFrame("Config refresh", () =>
                {
                    bool selfChanged = ConfigLayout.Refresh();
                    ModuleRegistry.Refresh();
                    // a host config change is sent to the players with the mod
                    NetworkModule.OnConfigChanged();
                    if (selfChanged) LethalConfig.ReloadOpenPage();
                });
            };

            Runner.EndOfFrame("Symbiosis check", () =>
            {
                Symbiosis.Check();
                ModuleRegistry.Refresh();
            });

            Log.Info("com.github.dordavex.bestiaryredux [1.0.0] loaded");
        }

        static void LoadConfig(string enemy, Action load)
        {
            try { load(); }
            catch (Exception e) { Log.Error($"Config: the {enemy} section could not be loaded: {e}"); }
        }
    }
}
