// Stand-in for the game the plug-in runs in (its gear, player, first-person holder and input), written
// from how src/ calls it: an item reloads over time, the holder drops aim during a reload, and the
// host presses buttons and plays frames. The real game's logic, assets and network are not here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Gear;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using UnityEngine;

/// <summary>
/// Imitates the game's local-player gear, advanced one engine frame at a time. InputMapper holds
/// button state, and a press counts as button-down only on the following frame. GameSetup builds a
/// player whose holder has two weapon rigs and an arms animator, plus a half-loaded rifle (wielded)
/// and a tool. The holder switches between Hip and Aim from the aim button, staying at Hip while
/// the wielded item reloads. A reload starts only when idle with a clip that is not full, plays a
/// clip on each rig's top layer, and after ReloadTime seconds refills the clip, rebinds the rigs
/// and forces Hip; a fire press spends a round only from a wielded item that is not reloading.
/// </summary>
public enum FPItemStateName { Hip, Aim }

public enum eFocusState { None, FPS }

public enum InputAction { Fire, Aim }

public static class InputMapper
{
    private static readonly bool[] _held = new bool[2];
    private static readonly int[] _downFrame = new int[2];

    // true on the frame the button goes down
    public static Func<InputAction, eFocusState, bool> GetButtonDown =
        (action, filter) => _held[(int)action] && _downFrame[(int)action] == Time.frameCount;

    // true while the button is held
    public static Func<InputAction, eFocusState, bool> GetButton =
        (action, filter) => _held[(int)action];

    // the host's side: a press counts from the next frame
    public static void Press(InputAction action)
    {
        if (_held[(int)action]) return;
        _held[(int)action] = true;
        _downFrame[(int)action] = Time.frameCount + 1;
    }

    public static void Release(InputAction action)
    {
        _held[(int)action] = false;
    }
}

public class PlayerFPSBody : Component
{
    public PlayerFPSBody(IntPtr pointer) : base(pointer) { }
}

public class FirstPersonItemHolder : MonoBehaviour
{
    public FPItemStateName m_currentState;
    public bool m_itemAimTrigger;
    public float m_aimWeight;
    public PlayerInventoryLocal m_inventoryLocal;
    public PlayerFPSBody FPSArms;
    public Animator m_fpsItemAnim;

    public FirstPersonItemHolder(IntPtr pointer) : base(pointer) { }

    // the weapon's rigs under the holder, then the arms'
    public IEnumerable<Animator> Rigs =>
        GetComponentsInChildren<Animator>(true).Concat(FPSArms.GetComponentsInChildren<Animator>(true));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeState(FPItemStateName state)
    {
        m_currentState = state;
    }

    private void Update()
    {
        var item = m_inventoryLocal.WieldedItem;
        // the game drops aim during a reload
        var state = item != null && item.IsReloading ? FPItemStateName.Hip
            : InputMapper.GetButton(InputAction.Aim, eFocusState.FPS) ? FPItemStateName.Aim : FPItemStateName.Hip;
        if (state != m_currentState) ChangeState(state);
    }
}

namespace Player
{
    public class PlayerAgent : Component
    {
        public bool IsLocallyOwned = true;
        public FirstPersonItemHolder FPItemHolder;
        public eFocusState InputFilter = eFocusState.FPS;

        public PlayerAgent(IntPtr pointer) : base(pointer) { }
    }

    public class PlayerInventoryLocal : Il2CppObjectBase
    {
        public ItemEquippable WieldedItem;
    }

    public static class GameSetup
    {
        // a local player wielding a bullet weapon, with a tool beside it
        public static (PlayerAgent player, BulletWeapon weapon, ItemEquippable tool) LocalPlayer()
        {
            var root = new GameObject("LocalPlayer");
            var player = root.AddComponent<PlayerAgent>();
            var holderObject = new GameObject("FPItemHolder", root);
            var holder = player.FPItemHolder = holderObject.AddComponent<FirstPersonItemHolder>();
            holder.m_fpsItemAnim = Rig(holderObject, "WeaponRig", "Weapon_Idle");
            Rig(holderObject, "PartsRig", "Parts_Idle");
            var arms = new GameObject("FPSArms", root);
            holder.FPSArms = arms.AddComponent<PlayerFPSBody>();
            arms.AddComponent<Animator>().SetLayers("Arms_Idle", "Arms_Upper_Idle");
            var weapon = Item<BulletWeapon>(root, player, "Rifle", 30, 2f);
            var tool = Item<ItemEquippable>(root, player, "Tool", 4, 1.5f);
            holder.m_inventoryLocal = new PlayerInventoryLocal { WieldedItem = weapon };
            return (player, weapon, tool);
        }

        private static Animator Rig(GameObject parent, string name, string idleClip)
        {
            var rig = new GameObject(name, parent).AddComponent<Animator>();
            rig.SetLayers(idleClip);
            return rig;
        }

        private static T Item<T>(GameObject parent, PlayerAgent owner, string name, int clipSize, float reloadTime) where T : ItemEquippable
        {
            var item = new GameObject(name, parent).AddComponent<T>();
            item.Owner = owner;
            item.ClipSize = clipSize;
            item.Clip = clipSize / 2;
            item.ReloadTime = reloadTime;
            return item;
        }
    }
}

namespace Gear
{
    public class ItemEquippable : MonoBehaviour
    {
        public PlayerAgent Owner;
        public int ClipSize;
        public int Clip;
        public float ReloadTime;
        private float _sequenceEnd = -1f;

        public ItemEquippable(IntPtr pointer) : base(pointer) { }

        public bool IsReloading { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryTriggerReloadAnimationSequence()
        {
            if (IsReloading || Clip >= ClipSize) return false;
            IsReloading = true;
            var clip = new AnimationClip { name = gameObject.name + "_Reload" };
            // the reload clip goes on the top layer of each rig
            foreach (var rig in Owner.FPItemHolder.Rigs) rig.Play(rig.layerCount - 1, clip);
            _sequenceEnd = Time.time + ReloadTime;
            return true;
        }

        public void StopAnimationSequenceCoroutine()
        {
            _sequenceEnd = -1f;
        }

        private void Update()
        {
            var holder = Owner.FPItemHolder;
            if (_sequenceEnd >= 0f && Time.time >= _sequenceEnd)
            {
                // the sequence's close-out
                _sequenceEnd = -1f;
                Clip = ClipSize;
                IsReloading = false;
                foreach (var rig in holder.Rigs) rig.Rebind();
                if (holder.m_currentState != FPItemStateName.Hip) holder.ChangeState(FPItemStateName.Hip);
            }
            if (holder.m_inventoryLocal.WieldedItem == this && !IsReloading && Clip > 0 &&
                InputMapper.GetButtonDown(InputAction.Fire, Owner.InputFilter))
                Clip--;
        }
    }

    public class BulletWeapon : ItemEquippable
    {
        public BulletWeapon(IntPtr pointer) : base(pointer) { }
    }
}
