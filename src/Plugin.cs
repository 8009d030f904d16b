using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace ReloadControl
{
    /// <summary>
    /// ReloadUnlocked: interrupt a reload by firing or aiming, and reload WHILE
    /// aiming (the camera zoom then survives the reload).
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BasePlugin
    {
        public const string GUID = "ReloadUnlocked";
        public const string NAME = "ReloadUnlocked";
        public const string VERSION = "4.3.0";

        internal static ConfigEntry<bool> FireCancels;
        internal static ConfigEntry<bool> AimCancels;
        internal static ConfigEntry<bool> KeepAiming;
        internal static ConfigEntry<KeepAimStrategy> KeepAimingStrategy;
        internal static ConfigEntry<float> AimWeightNudge;
        internal static ConfigEntry<float> SettleSeconds;
        internal static ConfigEntry<bool> OnlyBulletWeapons;
        internal static ConfigEntry<AnimResetMode> AnimReset;
        internal static ConfigEntry<bool> LogEnabled;
        internal static ConfigEntry<bool> Verbose;
        internal static ConfigEntry<bool> MeasurePerformance;
        internal static ConfigEntry<float> PerfReportSeconds;

        internal static ManualLogSource L;
        private Harmony _harmony;

        public override void Load()
        {
            // Assigned first so static helpers such as ReloadAnims can log through Plugin.L once
            // the hook is live.
            L = Log;

            // Each option is read through its .Value at load and again by the rest of the mod; the
            // section number prefixes group them as listed here.
            FireCancels = Config.Bind("1. Interrupt", "FireCancelsReload", true,
                "Pressing fire while reloading aborts the reload. The ammo is NOT " +
                "granted - that is the point: you trade the reload for being able " +
                "to shoot right away.");
            AimCancels = Config.Bind("1. Interrupt", "AimCancelsReload", true,
                "Pressing aim (ADS) while reloading aborts the reload.\n" +
                "Set this to false if you want to press R in hip fire and then aim " +
                "while the reload keeps going: with KeepAimingWhileReloading the " +
                "camera then stays zoomed until the reload ends.");

            KeepAiming = Config.Bind("2. Reload while aiming", "KeepAimingWhileReloading", true,
                "Stay in ADS while reloading: the camera zoom keeps working.\n" +
                "Known limitation: the weapon MODEL still plays the hip reload " +
                "animation, because GTFO ships no aim-pose reload animation to blend to.\n" +
                "NOTE: BepInEx reads configs only at plugin load. Edit, then RESTART the game.");
            KeepAimingStrategy = Config.Bind("2. Reload while aiming", "KeepAimingStrategy",
                KeepAimStrategy.Both,
                "How to fight the game. Trigger alone leaves the state machine in " +
                "Hip and the camera unzoomed (measured: fov 82 instead of 41), so " +
                "change-state forcing is required. Keep this at Both.");
            // AcceptableValueRange keeps this between 0 and 1; 0 disables the nudge.
            AimWeightNudge = Config.Bind("2. Reload while aiming", "AimWeightNudge", 0.9f,
                new ConfigDescription(
                    "While reloading with aim held, push the aim blend up to at least " +
                    "this value every frame. NOTE: the camera zoom follows the FP item " +
                    "STATE, not this blend (a full ADS and a reloading Hip both read " +
                    "1.00 while the FOV differs 41 vs 82); the value is kept at the " +
                    "1.0.0 default. Set 0 to disable.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Limited to 0..1 seconds; 0 turns the hand-over off.
            SettleSeconds = Config.Bind("2. Reload while aiming", "SettleSeconds", 0.25f,
                new ConfigDescription(
                    "Hand-over grace time: after a NORMAL reload end with aim still held, " +
                    "keep forcing Aim for this long so the game's own aim logic takes " +
                    "over without a Hip flicker. 0 = off.",
                    new AcceptableValueRange<float>(0f, 1f)));

            OnlyBulletWeapons = Config.Bind("3. Compatibility", "OnlyBulletWeapons", true,
                "Only act on Gear.BulletWeapon (rifles / shotguns). Leaves tools, " +
                "glue gun and marker gun alone.");
            AnimReset = Config.Bind("3. Compatibility", "AnimResetMode", AnimResetMode.RebindAll,
                "How an aborted reload is cleaned up:\n" +
                "  Off       = vanilla, the reload animation plays out on its own\n" +
                "  RebindAll = Rebind() every rig still on a reload clip, all layers (default)\n" +
                "Measured: the FP weapon is several animators (main rig, arms rig, " +
                "per-weapon parts rig) on several layers, and stopping the sequence " +
                "coroutine only skips the ammo grant - the clips keep playing.");

            LogEnabled = Config.Bind("4. Diagnostics", "Log", true,
                "Log aborts (throttled to one line per second).");
            MeasurePerformance = Config.Bind("4. Diagnostics", "MeasurePerformance", false,
                "Log this mod's own per-frame cost (avg/max microseconds + managed " +
                "allocations). One run is enough.");
            // Limited to 1..120 seconds between report lines.
            PerfReportSeconds = Config.Bind("4. Diagnostics", "PerfReportSeconds", 10f,
                new ConfigDescription("Seconds between [perf] report lines when MeasurePerformance is on.",
                    new AcceptableValueRange<float>(1f, 120f)));
            Verbose = Config.Bind("4. Diagnostics", "Verbose", false,
                "Log per-abort details (which animators were rebound).");

            // The Harmony id is the plugin GUID, so UnpatchSelf in Unload removes only this mod's
            // patches.
            _harmony = new Harmony(GUID);
            // Every option is bound before patching, so the hooks never see an unbound entry. A
            // failed hook does not stop the load; it only shows as hook=FAILED below.
            bool hooked = ReloadHook.Apply(_harmony);
            // One line with the effective settings, since they are read only at plugin load.
            L.LogInfo($"{NAME} {VERSION} loaded: hook={(hooked ? "ok" : "FAILED")}, " +
                      $"fire={FireCancels.Value}, aim={AimCancels.Value}, keepAiming={KeepAiming.Value}, " +
                      $"strategy={KeepAimingStrategy.Value}, bulletOnly={OnlyBulletWeapons.Value}, " +
                      $"reset={AnimReset.Value}");
        }

        public override bool Unload()
        {
            // Null-conditional in case Load never created the Harmony instance. Patches are
            // removed before the driver is shut down.
            _harmony?.UnpatchSelf();
            ReloadDriver.Shutdown();
            return true;
        }
    }
}
