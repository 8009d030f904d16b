/*
 * Watches the local player's reloads and bends them to the plugin's settings: a Harmony postfix
 * reports each started reload to one persistent Unity component, which then checks the reload
 * every frame. While the reload runs, that component lets fire or aim cancel it, keeps the
 * first-person rig in its aim pose while aim is held, and resets reload rigs if the player swaps
 * weapons. After a reload it held aim through, it holds the aim state for a short settle window.
 * The component lives in static fields that hold the instance, a periodic liveness check and a
 * latch that turns the mod off for the session after a fatal creation error. Failures are counted
 * per instance, and five of them silence both per-frame callbacks.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Player;
using UnityEngine;

namespace ReloadControl
{
    /// <summary>
    /// Trigger only sets the holder's aim trigger flag, ChangeState only forces the Aim state, and
    /// Both does the two together (see KeepAiming).
    /// </summary>
    internal enum KeepAimStrategy { Trigger, ChangeState, Both }
    /// <summary>
    /// Only RebindAll makes Cancel rebind reload rigs; a weapon swap during a reload rebinds them
    /// whatever this setting is.
    /// </summary>
    internal enum AnimResetMode { Off, RebindAll }

    /// <summary>
    /// Only one instance exists at a time, reached through the static fields. Update decides what
    /// to do with the current reload, and LateUpdate re-applies the aim pose and the settle clamp.
    /// </summary>
    public class ReloadDriver : MonoBehaviour
    {
        private static ReloadDriver? _instance;
        /// <summary>
        /// Once set, EnsureCreated and NotifyReloadStarted return at once, so the mod stays
        /// inactive until the plugin is loaded again.
        /// </summary>
        private static bool _createFailed;
        /// <summary>
        /// Counts calls to Create, including ones that failed; NotifyReloadStarted gives up for
        /// good once a stale reference is found after three of them.
        /// </summary>
        private static int _createAttempts;

        // instance liveness, rechecked every 30 calls of EnsureCreated
        private static bool _instanceAlive;
        /// <summary>
        /// EnsureCreated decrements this on each call. From 30 it returns early 29 times and runs
        /// the full check on the 30th call.
        /// </summary>
        private static int _aliveCheckCountdown;

        private ItemEquippable? _item;
        /// <summary>
        /// Cached once per reload so the OnlyBulletWeapons test in Tick does not need a TryCast
        /// every frame.
        /// </summary>
        private bool _itemIsBulletWeapon;

        // unexpected exceptions; the driver disables itself after 5
        private int _failures;

        private FirstPersonItemHolder? _holder;
        /// <summary>
        /// Set by KeepAiming in Update and read by LateUpdate and BeginSettle; Clear resets it,
        /// which ends keep-aim.
        /// </summary>
        private bool _keepAimingActive;

        // holder captured when the settle window opened. Settle clamps this one rather than
        // re-reading the owner's current holder: the owner's rig can be swapped (state change,
        // weapon change) between hooks.
        private FirstPersonItemHolder? _settleHolder;
        /// <summary>
        /// Time.time deadline of the settle window; 0 means no window is open.
        /// </summary>
        private float _settleUntil;

        /// <summary>
        /// Lets at most one "reload aborted" line be logged per second of game time.
        /// </summary>
        private float _nextAbortLog;

        // assumed wielded until the throttled check says otherwise
        private bool _stillWielded = true;
        private int _frame;
        /// <summary>
        /// Clear sets this back to 0, so the first tick of the next reload runs the wield check at
        /// once.
        /// </summary>
        private int _nextWieldCheck;

        // performance counters: stopwatch ticks, and bytes allocated.
        private static long _updSum, _updMax, _lateSum, _lateMax;
        private static int _perfFrames;
        private static float _nextPerf;
        private static long _allocSum;

        /// <summary>
        /// Il2CppInterop builds managed wrappers for injected types through this native-pointer
        /// constructor.
        /// </summary>
        public ReloadDriver(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Called from the ChangeState prefix, which runs often, so the cheap countdown path
        /// usually decides. A full liveness check runs only on the countdown's last call or when no
        /// live instance is known.
        /// </summary>
        internal static void EnsureCreated()
        {
            if (_createFailed) return;
            if (_instance != null && _instanceAlive &&
                --_aliveCheckCountdown > 0) return;
            _aliveCheckCountdown = 30;
            // A managed wrapper can be non-null while its native object is gone, so IsNull also
            // checks the pointer and collection.
            _instanceAlive = _instance != null && !IsNull(_instance);
            if (_instanceAlive) return;
            // managed reference may point at memory the runtime reused after a reload
            _instance = null; _instanceAlive = false;
            // Create handles its own errors, so this catch only sees errors that get past it.
            try { Create(); }
            catch (Exception e)
            {
                _createFailed = true;
                Plugin.L.LogError($"early driver creation failed: {e.GetType().Name}: {e.Message}");
            }
        }

        internal static void Shutdown()
        {
            // The statics are cleared before Destroy, so later calls find no instance even if
            // Destroy throws.
            var live = _instance; _instance = null; _instanceAlive = false;
            if (live == null || IsNull(live)) return;
            try { UnityEngine.Object.Destroy(live.gameObject); }
            catch (Exception e) { try { Plugin.L.LogWarning($"driver shutdown: {e.GetType().Name}: {e.Message}"); } catch { } }
        }

        /// <summary>
        /// Entry point from the reload postfix. It ignores remote players, creates the driver on
        /// demand and points it at the item being reloaded, replacing any earlier item.
        /// </summary>
        internal static void NotifyReloadStarted(ItemEquippable item)
        {
            if (_createFailed || IsNull(item)) return;
            try
            {
                var owner = item.Owner;
                if (IsNull(owner) || !owner.IsLocallyOwned) return;

                if (_instance == null)
                {
                    Create();
                    if (_instance == null) return;
                }

                try
                {
                    _instance._item = item;
                    // TryCast gives null when the item is not a BulletWeapon, and the flag is then
                    // false.
                    var bw = item.TryCast<BulletWeapon>();
                    _instance._itemIsBulletWeapon = bw != null && !IsNull(bw);
                }
                catch (Exception e)
                {
                    // stale handle, not an API break. Clear the reference and try to recreate.
                    _instance = null; _instanceAlive = false;
                    // With fewer than three attempts, the next notify finds _instance null and
                    // calls Create again.
                    if (_createAttempts >= 3)
                    {
                        _createFailed = true;
                        Plugin.L.LogError($"driver dead after {_createAttempts} creations, mod inactive: {e.GetType().Name}");
                    }
                    else
                        Plugin.L.LogWarning($"driver reference was stale, will recreate: {e.GetType().Name}");
                }
            }
            catch (Exception e)
            {
                _createFailed = true;
                Plugin.L.LogError($"driver notify failed, mod inactive: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Registers the injected type and then builds a fresh GameObject with the component. A
        /// registration error whose message contains "already" is not logged, and creation goes on
        /// after any registration error.
        /// </summary>
        private static void Create()
        {
            try { ClassInjector.RegisterTypeInIl2Cpp<ReloadDriver>(); }
            catch (Exception e)
            {
                if (e.Message != null &&
                    e.Message.IndexOf("already", StringComparison.OrdinalIgnoreCase) < 0)
                    Plugin.L.LogWarning($"driver type registration: {e.GetType().Name}: {e.Message}");
            }

            // Counted before the GameObject is built, so a failed creation still uses up an
            // attempt.
            _createAttempts++;
            try
            {
                var go = new GameObject("ReloadUnlocked");
                // DontDestroyOnLoad keeps the driver across scene loads, so one instance can serve
                // every level.
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<ReloadDriver>();
                _instanceAlive = true;
                _aliveCheckCountdown = 30;
                Plugin.L.LogInfo("reload driver created");
            }
            catch (Exception e)
            {
                _createFailed = true;
                Plugin.L.LogError($"driver creation failed, mod inactive: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Wraps Tick with the failure counter and the optional profiler. The finally block records
        /// timing and allocation even for ticks that threw.
        /// </summary>
        private void Update()
        {
            if (_failures >= 5) return;
            // Opt-in profiler.
            bool perf = Plugin.MeasurePerformance.Value;
            long t0 = perf ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
            // Per-thread allocation counter; the difference measured below is what this Update
            // allocated on the main thread.
            long a0 = perf ? GC.GetAllocatedBytesForCurrentThread() : 0;
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                _failures++;
                if (_failures >= 5) Plugin.L.LogError($"driver disabled after 5 failures; last: {e.GetType().Name}: {e.Message}");
                else Plugin.L.LogError($"driver tick failed ({_failures}/5): {e.GetType().Name}: {e.Message}");
            }
            finally
            {
                if (perf)
                {
                    RecordPerf(ref _updSum, ref _updMax, System.Diagnostics.Stopwatch.GetTimestamp() - t0);
                    _allocSum += GC.GetAllocatedBytesForCurrentThread() - a0;
                    MaybeReportPerf();
                }
            }
        }

        /// <summary>
        /// The checks run in a set order: item gone, reload finished, weapon filter, ownership,
        /// holder, swap, cancel inputs, then keep-aim. Each exit except the holder-read failures
        /// calls Clear, which ends tracking of this reload.
        /// </summary>
        private void Tick()
        {
            _frame++;
            var item = _item;
            if (IsNull(item)) { Clear(); return; }

            if (!item.IsReloading)
            {
                // the reload just ended; hold the rig for a moment against the game's close-out snap
                BeginSettle(item);
                Clear(); return;
            }
            if (Plugin.OnlyBulletWeapons.Value && !_itemIsBulletWeapon) { Clear(); return; }

            var owner = item.Owner;
            if (IsNull(owner) || !owner.IsLocallyOwned) { Clear(); return; }

            FirstPersonItemHolder holder;
            // When the holder cannot be read, tracking stays in place without Clear and the tick
            // is tried again next frame.
            try { holder = owner.FPItemHolder; }
            catch { return; }
            if (IsNull(holder)) return;

            // Detect a weapon swap during the reload; throttled.
            if (_frame >= _nextWieldCheck)
            {
                _nextWieldCheck = _frame + 3; // ~20 Hz at 60 fps
                _stillWielded = IsWielded(holder, item);
            }
            if (!_stillWielded)
            {
                if (Plugin.Verbose.Value)
                {
                    string to = "?";
                    try
                    {
                        var inv = holder.m_inventoryLocal;
                        if (!IsNull(inv)) { var w = inv.WieldedItem; if (!IsNull(w)) to = w.gameObject.name; }
                    }
                    catch { }
                    Plugin.L.LogInfo($"[swap] reload interrupted by a weapon swap -> '{to}', resetting lingering rigs");
                    Plugin.L.LogInfo($"[swap] rigs: {ReloadAnims.Describe(holder)}");
                }
                // Runs on every swap, whatever AnimReset is set to, so animation from the
                // abandoned reload does not stay on the rigs.
                ReloadAnims.RebindReloadRigs(holder, Plugin.Verbose.Value);
                Clear();
                return;
            }

            eFocusState filter;
            try { filter = owner.InputFilter; }
            catch { return; }

            // Fire is tested before aim, so pressing both on one frame logs the abort as "fire"; a
            // cancel also skips keep-aim for that frame.
            if (Plugin.FireCancels.Value && ButtonDown(InputAction.Fire, filter)) { Cancel(item, "fire"); return; }
            if (Plugin.AimCancels.Value && ButtonDown(InputAction.Aim, filter)) { Cancel(item, "aim"); return; }

            KeepAiming(owner, filter);
        }

        /// <summary>
        /// Runs only while aim is held and KeepAiming is on. It stores the holder for LateUpdate
        /// and applies the chosen strategy and the weight nudge.
        /// </summary>
        private void KeepAiming(PlayerAgent owner, eFocusState filter)
        {
            if (!Plugin.KeepAiming.Value || !ButtonHeld(InputAction.Aim, filter))
            {
                _keepAimingActive = false;
                return;
            }

            var holder = owner.FPItemHolder;
            if (IsNull(holder)) return;

            _holder = holder;
            _keepAimingActive = true;

            KeepAimStrategy strat;
            // When the config value cannot be read, it falls back to Trigger, which only sets the
            // aim trigger flag.
            try { strat = Plugin.KeepAimingStrategy.Value; } catch { strat = KeepAimStrategy.Trigger; }
            if (strat != KeepAimStrategy.ChangeState) holder.m_itemAimTrigger = true;
            if (strat != KeepAimStrategy.Trigger) ForceAimState(holder);

            ApplyNudge(holder);
        }

        // Switch the holder into the aim state unless it is already there.
        private void ForceAimState(FirstPersonItemHolder holder)
        {
            // FirstPersonItemHolder.ChangeState is hooked, so this call also reaches the prefix
            // and EnsureCreated; the countdown keeps that cheap.
            try { if (holder.m_currentState != FPItemStateName.Aim) holder.ChangeState(FPItemStateName.Aim); }
            catch { }
        }

        /// <summary>
        /// Unity calls LateUpdate after every Update of the frame, so these writes come after the
        /// game's Update-phase changes to the holder.
        /// </summary>
        private void LateUpdate()
        {
            if (_failures >= 5) return;

            // Post-reload settle: re-assert the aim pose for a brief window.
            if (_settleUntil > 0f)
            {
                if (Time.time <= _settleUntil)
                {
                    // Clamp the rig the reload actually ran on, not whatever the owner is using now.
                    try { var h = _settleHolder; if (!IsNull(h) && h.m_currentState != FPItemStateName.Aim) h.ChangeState(FPItemStateName.Aim); }
                    catch { }
                }
                else { _settleUntil = 0f; _settleHolder = null; }
            }

            if (!_keepAimingActive || !Plugin.KeepAiming.Value) return;
            bool perf = Plugin.MeasurePerformance.Value;
            long t0 = perf ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
            try
            {
                var holder = _holder;
                // When the holder is gone, keep-aim stops until KeepAiming sets it again in a
                // later Update.
                if (IsNull(holder)) { _keepAimingActive = false; _holder = null; return; }
                ApplyNudge(holder);
                if (Plugin.KeepAimingStrategy.Value != KeepAimStrategy.Trigger) ForceAimState(holder);
            }
            catch { _keepAimingActive = false; }
            finally
            {
                if (perf) RecordPerf(ref _lateSum, ref _lateMax, System.Diagnostics.Stopwatch.GetTimestamp() - t0);
            }
        }

        // Optional: keep aimWeight at least at the configured amount.
        private static void ApplyNudge(FirstPersonItemHolder holder)
        {
            float amt = Plugin.AimWeightNudge.Value;
            if (amt <= 0f) return;
            try { if (holder.m_aimWeight < amt) holder.m_aimWeight = amt; }
            catch { }
        }

        /// <summary>
        /// Gives false only when the inventory names a different wielded item, compared by native
        /// pointer. A missing inventory, a missing item or an error all count as still wielded, so
        /// doubt never counts as a swap.
        /// </summary>
        private static bool IsWielded(FirstPersonItemHolder holder, ItemEquippable item)
        {
            try
            {
                var inv = holder.m_inventoryLocal;
                if (IsNull(inv)) return true;
                var cur = inv.WieldedItem;
                if (IsNull(cur)) return true;
                return cur.Pointer == item.Pointer;
            }
            catch { return true; }
        }

        // Start the settle window if we were keeping aim during this reload. SettleSeconds <= 0 turns it off.
        private void BeginSettle(ItemEquippable item)
        {
            if (!_keepAimingActive) return; // only after a reload we were holding aim through
            float seconds = Plugin.SettleSeconds.Value;
            if (seconds <= 0f) return;
            try
            {
                var owner = item.Owner;
                if (IsNull(owner)) return;
                var filter = owner.InputFilter;
                if (!ButtonHeld(InputAction.Aim, filter)) return; // only while still holding aim
                var holder = owner.FPItemHolder;
                if (IsNull(holder)) return;
                if (!IsWielded(holder, item)) return; // interrupted by a weapon swap, nothing to settle
                _settleHolder = holder;
                // Example: SettleSeconds 0.25 at Time.time 10.0 gives a deadline of 10.25.
                // LateUpdate holds the Aim state until then, then clears both settle fields.
                _settleUntil = Time.time + seconds;
            }
            catch { }
        }

        /// <summary>
        /// Leaves the settle fields as they are, so a window opened just before Clear keeps
        /// running.
        /// </summary>
        private void Clear()
        {
            _item = null;
            _itemIsBulletWeapon = false;
            _holder = null;
            _keepAimingActive = false;
            _stillWielded = true;
            _nextWieldCheck = 0;
        }

        /// <summary>
        /// Aborts the reload in place: it stops the animation sequence and clears IsReloading,
        /// which makes the next Tick take the reload-ended path. Depending on AnimReset, it may
        /// also rebind rigs.
        /// </summary>
        private void Cancel(ItemEquippable item, string reason)
        {
            // Stop the reload animation sequence and clear the reloading flag.
            FirstPersonItemHolder? rebindHolder = null;
            try
            {
                item.StopAnimationSequenceCoroutine();
                item.IsReloading = false;
            }
            catch (Exception e)
            {
                Plugin.L.LogError($"cancel via {reason} failed: {e.GetType().Name}: {e.Message}");
                // Returns before Clear, so the item stays tracked and the next tick may try the
                // cancel again.
                return;
            }

            // Capture before Clear drops the item reference.
            try { var owner = item.Owner; if (!IsNull(owner)) rebindHolder = owner.FPItemHolder; } catch { }
            if (!IsNull(rebindHolder) && Plugin.AnimReset.Value == AnimResetMode.RebindAll)
                ReloadAnims.RebindReloadRigs(rebindHolder, Plugin.Verbose.Value);

            Clear();
            if (Plugin.LogEnabled.Value && Time.time >= _nextAbortLog)
            {
                _nextAbortLog = Time.time + 1f;
                Plugin.L.LogInfo($"reload aborted by {reason}");
            }
        }

        /// <summary>
        /// Adds one sample to the running sum and keeps the largest sample seen in this report
        /// window.
        /// </summary>
        private static void RecordPerf(ref long sum, ref long max, long delta)
        {
            sum += delta;
            if (delta > max) max = delta;
        }

        /// <summary>
        /// The first call only arms the timer. After that, once the window has passed, it logs
        /// averages per Update call and resets every counter.
        /// </summary>
        private static void MaybeReportPerf()
        {
            _perfFrames++;
            float window = Plugin.PerfReportSeconds.Value;
            float now = Time.time;
            if (_nextPerf <= 0f) { _nextPerf = now + window; return; }
            if (now < _nextPerf) return;

            // Converts stopwatch ticks to microseconds. With a frequency of 10,000,000 each tick
            // is 0.1 us, so 50,000 ticks over n = 100 frames gives avg = 50.000us.
            double usPerTick = 1_000_000.0 / System.Diagnostics.Stopwatch.Frequency;
            int n = _perfFrames;
            Plugin.L.LogInfo(
                $"[perf] frames={n} " +
                $"update avg={_updSum * usPerTick / n:0.000}us max={_updMax * usPerTick:0.00}us " +
                $"late avg={_lateSum * usPerTick / n:0.000}us max={_lateMax * usPerTick:0.00}us " +
                $"ownAlloc={_allocSum}B");

            _updSum = _updMax = _lateSum = _lateMax = 0;
            _perfFrames = 0;
            _allocSum = 0;
            _nextPerf = now + window;
        }

        private static bool ButtonDown(InputAction action, eFocusState filter)
        {
            // An unset mapper delegate or an input error reads as "not pressed", so no cancel is
            // triggered.
            try { var m = InputMapper.GetButtonDown; return m != null && m(action, filter); }
            catch { return false; }
        }

        private static bool ButtonHeld(InputAction action, eFocusState filter)
        {
            try { var m = InputMapper.GetButton; return m != null && m(action, filter); }
            catch { return false; }
        }

        /// <summary>
        /// Treats a null wrapper, a zero native pointer or a collected object as null. When
        /// WasCollected throws, the object counts as present.
        /// </summary>
        private static bool IsNull(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? o)
        {
            if (o == null || o.Pointer == IntPtr.Zero) return true;
            try { return o.WasCollected; } catch { return false; }
        }
    }

    // Hooking the return value of TryTriggerReloadAnimationSequence gives a direct
    // reload-started event.
    internal static class ReloadHook
    {
        // Postfix: a true result means a reload animation sequence was started.
        internal static bool Apply(Harmony harmony)
        {
            // Returns false only when the reload hook itself is not installed; a failure of the
            // ChangeState hook is logged as a warning and does not change the result.
            try
            {
                var method = AccessTools.Method(typeof(ItemEquippable), "TryTriggerReloadAnimationSequence");
                if (method == null)
                {
                    Plugin.L.LogError("ItemEquippable.TryTriggerReloadAnimationSequence not found.");
                    return false;
                }

                // A postfix runs after the original method, so OnReloadStarted gets the method's
                // return value as __result.
                harmony.Patch(
                    method,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ReloadHook), nameof(OnReloadStarted)))
                );
                Plugin.L.LogInfo("hooked ItemEquippable.TryTriggerReloadAnimationSequence");

                // Create the driver early, on the holder's state changes.
                try
                {
                    // This prefix only makes sure the driver exists before any reload, so the
                    // driver is usually built ahead of the first reload.
                    var ch = AccessTools.Method(typeof(FirstPersonItemHolder), "ChangeState");
                    if (ch != null)
                    {
                        harmony.Patch(ch,
                            prefix: new HarmonyMethod(AccessTools.Method(typeof(ReloadHook), nameof(OnHolderChangeState))));
                        Plugin.L.LogInfo("hooked FirstPersonItemHolder.ChangeState (early driver)");
                    }
                }
                catch (Exception e) { Plugin.L.LogWarning($"early-creation hook skipped: {e.GetType().Name}: {e.Message}"); }

                return true;
            }
            catch (Exception e)
            {
                Plugin.L.LogError($"patching TryTriggerReloadAnimationSequence failed: {e.GetType().Name}: {e.Message}");
                return false;
            }
        }

        // Prefix; __0 is the target state.
        public static void OnHolderChangeState(FPItemStateName __0)
        {
            ReloadDriver.EnsureCreated();
        }

        /// <summary>
        /// Harmony fills __instance with the item the method ran on. When __result is false no
        /// reload started, so nothing is reported.
        /// </summary>
        public static void OnReloadStarted(ItemEquippable __instance, bool __result)
        {
            if (!__result) return;
            ReloadDriver.NotifyReloadStarted(__instance);
        }
    }
}
