/*
 * Tests the reload plugin against the stub loader and game. Each test writes a settings file and
 * loads the plugin through the chainloader, then builds the local player. It then plays frames and
 * input and checks the weapon's reload state, the holder's aim state, the rigs' clips and the
 * counted log lines. Console output goes into a StringWriter so log lines can be matched. Dispose
 * unloads the plugins, destroys the player and releases both buttons, because input and engine
 * state are static and would otherwise carry into the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Unity.IL2CPP;
using Gear;
using Player;
using ReloadControl;
using UnityEngine;
using Xunit;

namespace ReloadUnlocked.Tests
{
    // the plugin, the engine and the game share static state, so these tests never run at once
    [CollectionDefinition("game", DisableParallelization = true)]
    public class GameCollection { }

    [Collection("game")]
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Relative to the working directory, as BasePlugin builds its path from the plugin's GUID;
        /// the file is only read if that GUID is ReloadUnlocked.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine("BepInEx", "config", "ReloadUnlocked.cfg");
        private readonly StringWriter _log = new StringWriter();
        /// <summary>
        /// Captured at construction, before Start redirects the console, so Dispose can restore it.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private List<BasePlugin> _plugins = new List<BasePlugin>();
        private PlayerAgent _player;
        private BulletWeapon _weapon;
        private ItemEquippable _tool;

        private FirstPersonItemHolder Holder => _player.FPItemHolder;

        // writes the settings file, then loads the plugin as the loader does and sets up the player
        private void Start(string settings)
        {
            // The file must exist before LoadPlugins, since the plugin's ConfigFile reads it in
            // BasePlugin's constructor and each Bind writes it back.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, settings);
            // Redirected before loading, so the loader's lines and the plugin's load line are
            // captured too.
            Console.SetOut(_log);
            _plugins = IL2CPPChainloader.LoadPlugins(typeof(Plugin).Assembly);
            (_player, _weapon, _tool) = GameSetup.LocalPlayer();
        }

        public void Dispose()
        {
            // Empty when Start never ran, so this is a no-op then.
            foreach (var plugin in _plugins) plugin.Unload();
            if (_player != null) UnityEngine.Object.Destroy(_player.gameObject);
            InputMapper.Release(InputAction.Fire);
            InputMapper.Release(InputAction.Aim);
            Console.SetOut(_console);
        }

        private static void Frames(float seconds)
        {
            // Counts 60 frames per second and rounds: Frames(0.1f) runs 6 frames, Frames(3f) runs
            // 180.
            for (int i = 0; i < Math.Round(seconds * 60f); i++) Engine.RunFrame();
        }

        private static void Press(InputAction action)
        {
            InputMapper.Press(action);
            // A press counts from the next frame, so this one frame is the only one where
            // GetButtonDown is true.
            Engine.RunFrame();
        }

        private void Reload(ItemEquippable item = null)
        {
            // The weapon starts at half a clip (15 of 30) and the tool at 2 of 4, so the first
            // trigger on either succeeds.
            Assert.True((item ?? _weapon).TryTriggerReloadAnimationSequence());
            Frames(0.1f);
        }

        private void Fire()
        {
            Press(InputAction.Fire);
            // Released after its frame so each Fire is one fresh button-down.
            InputMapper.Release(InputAction.Fire);
        }

        /// <summary>
        /// Null until the plugin has made its driver; SingleOrDefault throws if there are two.
        /// </summary>
        private static ReloadDriver Driver() => Engine.Behaviours.OfType<ReloadDriver>().SingleOrDefault();

        /// <summary>
        /// Reads the driver's private _item field, so it needs a driver to exist.
        /// </summary>
        private static object Tracked() =>
            typeof(ReloadDriver).GetField("_item", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Driver());

        /// <summary>
        /// The stub's trigger plays an "&lt;item&gt;_Reload" clip on each rig's top layer, so any
        /// layer whose clip name holds Reload means a rig is still on the reload.
        /// </summary>
        private bool RigsOnReload => Holder.Rigs.Any(rig => Enumerable.Range(0, rig.layerCount)
            .Any(layer => rig.GetCurrentAnimatorClipInfo(layer)[0].clip.name.Contains("Reload")));

        /// <summary>
        /// Escaped so brackets, quotes and dots in the expected text match literally.
        /// </summary>
        private int Logged(string text) => Regex.Matches(_log.ToString(), Regex.Escape(text)).Count;

        [Fact]
        public void SettingsAreReadClampedAndWrittenBack()
        {
            // The test expects AimWeightNudge = 5 to come back clamped to 1.
            Start("[1. Interrupt]\nFireCancelsReload = false\n[2. Reload while aiming]\nAimWeightNudge = 5\n");
            Assert.False(Plugin.FireCancels.Value);
            Assert.Equal(1f, Plugin.AimWeightNudge.Value);
            var written = File.ReadAllText(ConfigPath);
            // Values are written back through Convert.ToString, so the file reads "False" for the
            // "false" given. The trailing newline stops "AimWeightNudge = 1" from matching a
            // longer value such as 1.5.
            foreach (var key in new[] { "FireCancelsReload = False", "AimCancelsReload = True", "KeepAimingWhileReloading = True",
                         "KeepAimingStrategy = Both", "AimWeightNudge = 1", "SettleSeconds = 0.25", "OnlyBulletWeapons = True",
                         "AnimResetMode = RebindAll", "Log = True", "MeasurePerformance = False", "PerfReportSeconds = 10", "Verbose = False" })
                Assert.Contains(key + "\n", written);
            Assert.Equal(1, Logged("ReloadUnlocked 4.3.0 loaded: hook=ok"));
        }

        [Fact]
        public void OnlyStartedReloadsOfTheLocalPlayerAreTracked()
        {
            Start("");
            // The local player's started reload becomes the tracked item.
            Assert.True(_weapon.TryTriggerReloadAnimationSequence());
            Assert.Equal("ReloadUnlocked", Driver().gameObject.name);
            Assert.Same(_weapon, Tracked());
            // A full tool refuses to reload, so tracking stays on the weapon.
            _tool.Clip = _tool.ClipSize;
            Assert.False(_tool.TryTriggerReloadAnimationSequence());
            Assert.Same(_weapon, Tracked());
            // The tool's reload starts for a player that is not locally owned, but the test
            // expects it not to be tracked.
            _player.IsLocallyOwned = false;
            _tool.Clip = 0;
            Assert.True(_tool.TryTriggerReloadAnimationSequence());
            Assert.Same(_weapon, Tracked());
        }

        [Fact]
        public void HolderStateChangeCreatesTheDriverBeforeAnyReload()
        {
            Start("");
            // No driver at load; the test expects the holder's first state change to create it.
            Assert.Null(Driver());
            Press(InputAction.Aim);
            Assert.Equal(FPItemStateName.Aim, Holder.m_currentState);
            Assert.NotNull(Driver());
        }

        [Theory]
        [InlineData("", true, 1)]
        [InlineData("[4. Diagnostics]\nLog = false", true, 0)]
        [InlineData("[1. Interrupt]\nFireCancelsReload = false", false, 0)]
        public void FireCancelsReload(string settings, bool cancels, int abortLines)
        {
            Start(settings);
            // Either way the round count stays put. A cancelling Fire ends the reload, and a
            // non-cancelling one is ignored by the stub while reloading.
            int rounds = _weapon.Clip;
            Reload();
            Fire();
            Assert.Equal(!cancels, _weapon.IsReloading);
            Assert.Equal(!cancels, RigsOnReload);
            Assert.Equal(rounds, _weapon.Clip);
            if (cancels)
            {
                // a second abort within the same second
                Reload();
                Fire();
                Assert.False(_weapon.IsReloading);
            }
            Frames(3f);
            Assert.Equal(abortLines, Logged("reload aborted by fire"));
            // The rifle's 2-second reload finishes within the 3 seconds only when not cancelled,
            // bringing the clip from 15 to 30.
            Assert.Equal(cancels ? rounds : _weapon.ClipSize, _weapon.Clip);
        }

        [Fact]
        public void AimCancelsReload()
        {
            Start("");
            Reload();
            Press(InputAction.Aim);
            Assert.False(_weapon.IsReloading);
            Assert.Equal(1, Logged("reload aborted by aim"));
        }

        [Fact]
        public void AnimResetOffLeavesTheReloadClipsPlaying()
        {
            Start("[3. Compatibility]\nAnimResetMode = Off");
            Reload();
            Fire();
            Assert.False(_weapon.IsReloading);
            // The reload ends, but with resets off the reload clips stay on the rigs.
            Assert.True(RigsOnReload);
        }

        [Theory]
        [InlineData("Both", true, FPItemStateName.Aim, true)]
        [InlineData("ChangeState", true, FPItemStateName.Aim, false)]
        [InlineData("Trigger", true, FPItemStateName.Hip, true)]
        [InlineData("Both", false, FPItemStateName.Hip, false)]
        public void KeepAimingThroughAReload(string strategy, bool keepAiming, FPItemStateName state, bool trigger)
        {
            Start($"[1. Interrupt]\nAimCancelsReload = false\n[2. Reload while aiming]\nKeepAimingStrategy = {strategy}\n" +
                  $"KeepAimingWhileReloading = {keepAiming}\nAimWeightNudge = 0.5");
            Press(InputAction.Aim);
            Reload();
            // Press, 6 frames and 30 more stay well inside the rifle's 2-second reload. The stub
            // holder drops to Hip during a reload, so Aim here shows the plugin holding it.
            Frames(0.5f);
            Assert.True(_weapon.IsReloading);
            Assert.Equal(state, Holder.m_currentState);
            Assert.Equal(trigger, Holder.m_itemAimTrigger);
            Assert.Equal(keepAiming, Holder.m_aimWeight >= 0.5f);
        }

        [Theory]
        [InlineData("0.25", FPItemStateName.Aim)]
        [InlineData("0", FPItemStateName.Hip)]
        public void SettleHoldsAimOverTheCloseOut(string settle, FPItemStateName state)
        {
            Start($"[1. Interrupt]\nAimCancelsReload = false\n[2. Reload while aiming]\nSettleSeconds = {settle}");
            Press(InputAction.Aim);
            Reload();
            while (_weapon.IsReloading) Engine.RunFrame();
            Assert.Equal(_weapon.ClipSize, _weapon.Clip);
            Assert.Equal(state, Holder.m_currentState);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OnlyBulletWeaponsLeavesTheToolAlone(bool onlyBulletWeapons)
        {
            Start($"[3. Compatibility]\nOnlyBulletWeapons = {onlyBulletWeapons}");
            // The tool is a plain ItemEquippable, not a BulletWeapon, so with OnlyBulletWeapons
            // on, Fire leaves its reload running.
            Holder.m_inventoryLocal.WieldedItem = _tool;
            Reload(_tool);
            Fire();
            Assert.Equal(onlyBulletWeapons, _tool.IsReloading);
        }

        [Fact]
        public void SwapDuringAReloadResetsTheRigs()
        {
            Start("[4. Diagnostics]\nVerbose = true");
            Reload();
            Holder.m_inventoryLocal.WieldedItem = _tool;
            Frames(0.1f);
            Assert.False(RigsOnReload);
            Assert.Null(Tracked());
            Assert.Equal(1, Logged("[swap] reload interrupted by a weapon swap -> 'Tool'"));
            // The arms rig has two layers, so the reload sits on L1 (layerCount - 1). Each
            // one-layer rig shows it on its only layer.
            Assert.Equal(1, Logged("[swap] rigs: WeaponRig(L1)[Rifle_Reload@0] PartsRig(L1)[Rifle_Reload@0] FPSArms(L2)[Arms_Idle@0][Rifle_Reload@1]"));
        }

        [Fact]
        public void PerformanceIsReported()
        {
            Start("[4. Diagnostics]\nMeasurePerformance = true\nPerfReportSeconds = 1");
            Reload();
            // The 1-second report window has not passed yet, so no line has appeared.
            Assert.Equal(0, Logged("[perf] frames="));
            Frames(1.1f);
            Assert.Equal(1, Logged("[perf] frames="));
        }

        [Fact]
        public void UnloadRemovesTheHooksAndTheDriver()
        {
            Start("");
            Reload();
            var driver = Driver();
            foreach (var plugin in _plugins) plugin.Unload();
            // After unload, Fire no longer cancels the reload. A new reload on the tool (2 of 4)
            // also brings no driver back.
            Assert.True(driver.gameObject.WasCollected);
            Fire();
            Assert.True(_weapon.IsReloading);
            Assert.True(_tool.TryTriggerReloadAnimationSequence());
            Frames(0.1f);
            Assert.Null(Driver());
        }
    }
}
