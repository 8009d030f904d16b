using System.Text;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ReloadControl
{
    /// <summary>
    /// Cleanup for aborted reloads (RebindAll) and an animator state dump.
    /// </summary>
    internal static class ReloadAnims
    {
        /// <summary>
        /// Gathers distinct animators, inactive ones included, from the item holder and the FPS
        /// arms. Each source has its own try, so a failure in one keeps the other's results. Never
        /// returns null; the list can be empty.
        /// </summary>
        internal static List<Animator> Collect(FirstPersonItemHolder holder)
        {
            List<Animator> list = new List<Animator>();
            try
            {
                Il2CppArrayBase<Animator> found =
                    holder.GetComponentsInChildren<Animator>(true);
                // Interop wrappers for the same native animator can differ, so duplicates are
                // filtered by native pointer.
                for (int i = 0; i < found.Length; i++)
                    if (!Contains(list, found[i])) list.Add(found[i]);
            }
            catch { }
            try
            {
                PlayerFPSBody arms = holder.FPSArms;
                if (!IsNull(arms))
                {
                    Il2CppArrayBase<Animator> found =
                        arms.GetComponentsInChildren<Animator>(true);
                    for (int i = 0; i < found.Length; i++)
                        if (!Contains(list, found[i])) list.Add(found[i]);
                }
            }
            catch { }
            // m_fpsItemAnim is a fallback used only when both searches found nothing.
            if (list.Count == 0)
            {
                try
                {
                    Animator fp = holder.m_fpsItemAnim;
                    if (!IsNull(fp)) list.Add(fp);
                }
                catch { }
            }
            return list;
        }

        // any layer currently playing a reload clip
        internal static bool IsPlayingReload(Animator a)
        {
            // Matches "reload" case-insensitively anywhere in the clip name, on any layer.
            int layers = LayerCount(a);
            for (int l = 0; l < layers; l++)
            {
                string c = CurrentClipName(a, l);
                if (c != null && c.IndexOf("reload", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        internal static void RebindReloadRigs(FirstPersonItemHolder holder, bool log)
        {
            List<Animator> rigs = Collect(holder);
            int done = 0;
            StringBuilder names = log ? new StringBuilder() : null;
            for (int i = 0; i < rigs.Count; i++)
            {
                try
                {
                    Animator a = rigs[i];
                    // Only rigs still on a reload clip are touched, so the other rigs keep their
                    // current state.
                    if (IsNull(a) || !IsPlayingReload(a)) continue;
                    // Rebind resets the rig to its default state; Update(0f) evaluates that pose
                    // right away without advancing time.
                    a.Rebind();
                    a.Update(0f);
                    done++;
                    if (names != null) names.Append(a.gameObject.name).Append(' ');
                }
                catch { }
            }
            // The rebound names are gathered only when logging was asked for.
            if (names != null) Plugin.L.LogInfo($"reload animators rebound: {done} ({names})");
        }

        /// <summary>
        /// Output per rig looks like "Arms(L2)[Reload@0] ": name, layer count, then each layer's
        /// current clip with its layer index.
        /// </summary>
        internal static string Describe(FirstPersonItemHolder holder)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                List<Animator> rigs = Collect(holder);
                for (int i = 0; i < rigs.Count; i++)
                {
                    Animator a = rigs[i];
                    try
                    {
                        if (IsNull(a)) continue;
                        int layers = LayerCount(a);
                        sb.Append(a.gameObject.name).Append("(L").Append(layers).Append(')');
                        for (int l = 0; l < layers; l++)
                        {
                            string c = CurrentClipName(a, l);
                            if (c != null) sb.Append('[').Append(c).Append('@').Append(l).Append(']');
                        }
                        sb.Append(' ');
                    }
                    catch { }
                }
            }
            catch { }
            return sb.ToString();
        }

        internal static int LayerCount(Animator a)
        {
            int n;
            // A failing or zero layerCount reads as 1, so layer 0 is still queried.
            try { n = a.layerCount; } catch { n = 1; }
            return n > 0 ? n : 1;
        }

        // clip playing right now on the layer; null if none
        internal static string CurrentClipName(Animator a, int layer)
        {
            try
            {
                Il2CppStructArray<AnimatorClipInfo> info =
                    a.GetCurrentAnimatorClipInfo(layer);
                // Only the first clip info is used, so during a blend the other clips on that
                // layer are not seen.
                if (info == null || info.Length == 0) return null;
                AnimationClip clip = info[0].clip;
                if (IsNull(clip)) return null;
                return clip.name;
            }
            catch { return null; }
        }

        private static bool Contains(List<Animator> list, Animator a)
        {
            for (int i = 0; i < list.Count; i++)
            {
                try { if (!IsNull(list[i]) && !IsNull(a) && list[i].Pointer == a.Pointer) return true; }
                catch { }
            }
            return false;
        }

        internal static bool IsNull(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase o)
        {
            // A zero native pointer or a collected wrapper counts as null. If WasCollected throws,
            // the object is treated as alive.
            if (o == null || o.Pointer == System.IntPtr.Zero) return true;
            try { return o.WasCollected; } catch { return false; }
        }
    }
}
