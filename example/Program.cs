// The loader's and the game's part: loads the plugin as the loader does at game start, sets up the
// local player, then plays the game from commands read one a line from standard input.
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Unity.IL2CPP;
using Player;
using UnityEngine;

// Loads the plugin through the stub loader and builds the local player. Then each line of standard
// input becomes a button press, frames, a reload call or a printout, until the input ends or a
// line reads quit.
var plugins = IL2CPPChainloader.LoadPlugins(typeof(ReloadControl.Plugin).Assembly);
var (player, weapon, tool) = GameSetup.LocalPlayer();
var holder = player.FPItemHolder;
var inventory = holder.m_inventoryLocal;
string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // An empty line gives null here and falls through to the help text.
    var command = words.FirstOrDefault();
    if (command == "quit") break;
    switch (command)
    {
        case "reload":
            Console.WriteLine($"reload: {inventory.WieldedItem.TryTriggerReloadAnimationSequence()}");
            break;
        case "fire":
            // A press only counts from the next frame, so one frame runs before the release; only
            // that frame sees Fire go down.
            InputMapper.Press(InputAction.Fire);
            Engine.RunFrame();
            InputMapper.Release(InputAction.Fire);
            break;
        case "aim":
            InputMapper.Press(InputAction.Aim);
            break;
        case "release":
            InputMapper.Release(InputAction.Aim);
            break;
        case "swap":
            // Any wielded item other than the weapon swaps back to the weapon.
            inventory.WieldedItem = inventory.WieldedItem == weapon ? tool : weapon;
            break;
        // At 60 frames a second, "wait 0.5" runs Math.Round(30) = 30 frames. A missing or
        // unparseable number falls through to the help text.
        case "wait" when words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds):
            for (int i = 0; i < Math.Round(seconds * 60f); i++) Engine.RunFrame();
            break;
        case "state":
            var item = inventory.WieldedItem;
            Console.WriteLine($"{item.gameObject.name}: reloading={item.IsReloading}, rounds={item.Clip}/{item.ClipSize}, " +
                              $"state={holder.m_currentState}, aimTrigger={holder.m_itemAimTrigger}, aimWeight={holder.m_aimWeight:0.00}");
            // Lists each rig with the clip now on every layer, lowest layer first.
            Console.WriteLine("rigs: " + string.Join(" ", holder.Rigs.Select(rig => rig.gameObject.name + "[" +
                string.Join(", ", Enumerable.Range(0, rig.layerCount).Select(l => rig.GetCurrentAnimatorClipInfo(l)[0].clip.name)) + "]")));
            break;
        case "unload":
            foreach (var plugin in plugins) plugin.Unload();
            break;
        default:
            Console.WriteLine("commands: reload, fire, aim, release, swap, wait SECONDS, state, unload, quit");
            break;
    }
}
