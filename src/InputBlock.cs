/*
 * Suppresses the game's input reads while a flag is set, by attaching Harmony prefixes to the
 * listed InputManager methods and to CursorManager.Unlock. Install runs once with a Harmony
 * instance. After that, the static fields Active and GraceUntil steer each prefix. A prefix either
 * lets the original method run, or skips it and, for input reads, returns a neutral value chosen
 * by return type.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SkinCopy
{
    // While the Skin Copy window is open, game input is swallowed. The key, movement and mouse reads
    // of InputManager are patched to return "no input" while active. KeyDown also stays blocked until
    // GraceUntil. CursorManager.Unlock is skipped while active.
    internal static class InputBlock
    {
        /// <summary>
        /// Only the methods InputManager declares itself, so inherited ones are never patched.
        /// </summary>
        private const BindingFlags All = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Methods are matched by name only, so every overload of a listed name is considered, and
        /// its return type then picks the prefix.
        /// </summary>
        private static readonly string[] Methods =
        {
            "KeyDown", "KeyUp", "KeyHold", "KeyPullAndPush", "KeyPullAndPushAnalog",
            "GetMovement", "GetMovementX", "GetMovementY", "GetScrollY",
            "GetMouseX", "GetMouseY", "GetRawMouseDelta"
        };

        public static bool Active;
        /// <summary>
        /// Compared with Time.unscaledTime, so the grace period still runs out while the game's
        /// time scale is zero. At its default of 0 it blocks nothing by itself.
        /// </summary>
        public static float GraceUntil;
        private static bool PressBlocked => Active || Time.unscaledTime < GraceUntil;

        public static void Install(Harmony harmony)
        {
            var patched = 0;
            var im = AccessTools.TypeByName("InputManager");
            if (im == null)
            {
                Plugin.Log.LogWarning("InputManager not found - game input is not blocked while the window is open.");
            }
            else
            {
                foreach (var m in im.GetMethods(All)
                    .Where(x => Methods.Contains(x.Name)))
                {
                    string pre;
                    // KeyDown gets its own prefix so that it honours the grace period. A method
                    // returning any type other than bool, float or Vector2 is skipped and not
                    // counted.
                    if (m.Name == "KeyDown" && m.ReturnType == typeof(bool)) pre = "KeyDownPrefix";
                    else if (m.ReturnType == typeof(bool)) pre = "BoolPrefix";
                    else if (m.ReturnType == typeof(float)) pre = "FloatPrefix";
                    else if (m.ReturnType == typeof(Vector2)) pre = "Vector2Prefix";
                    else continue;
                    // A failure on one method is logged and the loop carries on, so the logged
                    // count covers only methods that were patched.
                    try { harmony.Patch(m, prefix: new HarmonyMethod(typeof(InputBlock), pre)); patched++; }
                    catch (Exception ex) { Plugin.Log.LogWarning($"Could not block InputManager.{m.Name}: {ex.Message}"); }
                }
            }

            var cursorType = AccessTools.TypeByName("CursorManager");
            // When CursorManager or its Unlock method is missing, the cursor is left unpatched
            // without any warning.
            var unlock = cursorType != null ? AccessTools.Method(cursorType, "Unlock") : null;
            if (unlock != null)
            {
                try { harmony.Patch(unlock, prefix: new HarmonyMethod(typeof(InputBlock), nameof(UnlockPrefix))); }
                catch (Exception ex) { Plugin.Log.LogWarning($"Could not patch CursorManager.Unlock: {ex.Message}"); }
            }
            Plugin.Log.LogInfo($"Input block ready ({patched} input methods).");
        }

        /// <summary>
        /// Returning false skips the original method, and __result becomes the caller's value;
        /// returning true runs the original unchanged. For example, with Active false and
        /// GraceUntil set to now plus 0.2, KeyDown still reads false for 0.2 seconds.
        /// </summary>
        private static bool KeyDownPrefix(ref bool __result) { if (!PressBlocked) return true; __result = false; return false; }
        private static bool BoolPrefix(ref bool __result) { if (!Active) return true; __result = false; return false; }
        private static bool FloatPrefix(ref float __result) { if (!Active) return true; __result = 0f; return false; }
        private static bool Vector2Prefix(ref Vector2 __result) { if (!Active) return true; __result = Vector2.zero; return false; }
        /// <summary>
        /// Skipping Unlock while active keeps the cursor in whatever lock state it already had.
        /// </summary>
        private static bool UnlockPrefix() => !Active;
    }
}
