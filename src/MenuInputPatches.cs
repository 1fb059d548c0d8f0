/*
 * Stops the game from reading player input while RpgRuntime.MenuBlocksGame is true. Each patch
 * class gathers its target methods by name when patching is set up, and its Prepare switches the
 * class off when nothing is found, so a game build without a given method loses only that one
 * block. Input reads that return a value get prefixes that write a neutral result (0, Vector2.zero
 * or false) and skip the original. The game's menu updates and button pointer handlers are skipped
 * outright. The flag is checked on every call, so blocking starts and stops at once without
 * re-patching.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoRPG
{
    // ====================================================================
    //  Menu input block: while our menu blocks the game, the game's own
    //  movement, mouse and scroll reads return nothing.
    // ====================================================================
    [HarmonyPatch]
    internal static class MenuInputBlockFloat
    {
        /// <summary>
        /// Targets come from MenuInputBlock.Find, asked for methods returning float under the three
        /// read names; the Vector2 versions of the same names go to MenuInputBlockVector.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
            => MenuInputBlock.Find(typeof(float), new[] { "GetMovement", "GetMouse", "GetScroll" });

        /// <summary>
        /// Harmony calls this before patching; returning false when the enumerator yields nothing
        /// leaves the class unapplied instead of patching an empty target list.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare() => TargetMethods().GetEnumerator().MoveNext();

        [HarmonyPrefix]
        private static bool Prefix(ref float __result)
        {
            // With the flag off, returning true runs the game's read untouched.
            if (!RpgRuntime.MenuBlocksGame) return true;
            // Zero means no input; returning false then skips the original, so the caller gets
            // this zero.
            __result = 0f;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class MenuInputBlockVector
    {
        private static IEnumerable<MethodBase> TargetMethods()
            => MenuInputBlock.Find(typeof(Vector2), new[] { "GetMovement", "GetMouse", "GetScroll" });

        [HarmonyPrepare]
        private static bool Prepare() => TargetMethods().GetEnumerator().MoveNext();

        [HarmonyPrefix]
        private static bool Prefix(ref Vector2 __result)
        {
            // Same rule as the float case, with Vector2.zero as the empty value.
            if (!RpgRuntime.MenuBlocksGame) return true;
            __result = Vector2.zero;
            return false;
        }
    }

    /// <summary>
    /// Shared target lookup for the three SemiFunc prefixes below, which differ only by return
    /// type.
    /// </summary>
    internal static class MenuSemiFuncBlock
    {
        /// <summary>
        /// A listed name becomes a target only if its return type matches the one asked for, so
        /// each overload lands in at most one of the bool, float and Vector2 patches.
        /// </summary>
        private static readonly string[] Names =
        {
            "UIMouseHover", "InputUINavigate", "InputUIClick",
            "InputDown", "InputUp", "InputHold",
            "InputScrollY", "InputMovement", "InputMovementX", "InputMovementY",
            "InputMouseX", "InputMouseY"
        };

        public static IEnumerable<MethodBase> Find(Type returnType)
        {
            // If the game has no type named SemiFunc, the sequence is empty and the Prepare checks
            // switch all three patches off.
            var t = AccessTools.TypeByName("SemiFunc");
            if (t == null) yield break;
            // Only declared methods that are static and non-generic and have an exact return type
            // match qualify; every overload sharing a listed name and that type is yielded.
            foreach (var m in AccessTools.GetDeclaredMethods(t))
                if (m.IsStatic && !m.IsGenericMethod && m.ReturnType == returnType
                    && Array.IndexOf(Names, m.Name) >= 0)
                    yield return m;
        }
    }

    [HarmonyPatch]
    internal static class MenuSemiFuncBool
    {
        private static IEnumerable<MethodBase> TargetMethods() => MenuSemiFuncBlock.Find(typeof(bool));

        [HarmonyPrepare]
        private static bool Prepare() => TargetMethods().GetEnumerator().MoveNext();

        [HarmonyPrefix]
        private static bool Prefix(ref bool __result)
        {
            if (!RpgRuntime.MenuBlocksGame) return true;
            // Every blocked bool read reports false to its caller.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class MenuSemiFuncFloat
    {
        private static IEnumerable<MethodBase> TargetMethods() => MenuSemiFuncBlock.Find(typeof(float));

        [HarmonyPrepare]
        private static bool Prepare() => TargetMethods().GetEnumerator().MoveNext();

        [HarmonyPrefix]
        private static bool Prefix(ref float __result)
        {
            if (!RpgRuntime.MenuBlocksGame) return true;
            __result = 0f;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class MenuSemiFuncVector
    {
        private static IEnumerable<MethodBase> TargetMethods() => MenuSemiFuncBlock.Find(typeof(Vector2));

        [HarmonyPrepare]
        private static bool Prepare() => TargetMethods().GetEnumerator().MoveNext();

        [HarmonyPrefix]
        private static bool Prefix(ref Vector2 __result)
        {
            if (!RpgRuntime.MenuBlocksGame) return true;
            __result = Vector2.zero;
            return false;
        }
    }

    // Pauses the game's own menu input gathering while our menu blocks the game,
    // so sliders, scroll and keybind capture don't react to the mouse wheel or
    // clicks meant for our panels.
    [HarmonyPatch]
    internal static class MenuManagerPause
    {
        /// <summary>
        /// Each pair is a type name and a method name; a missing type or method is skipped, so the
        /// patch covers whatever subset exists.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var t in new[]
            {
                ("MenuManager", "Update"), ("MenuSlider", "Update"),
                ("MenuScrollBox", "Update"), ("MenuElementHover", "Update"),
                ("MenuTextInput", "Update")
            })
            {
                var type = AccessTools.TypeByName(t.Item1);
                var m = type == null ? null : AccessTools.Method(type, t.Item2);
                if (m != null) yield return m;
            }
        }

        [HarmonyPrepare]
        private static bool Prepare() => TargetMethods().GetEnumerator().MoveNext();

        /// <summary>
        /// Returning false skips the whole Update of each target while blocked, so those components
        /// do not advance until blocking ends.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix() => !RpgRuntime.MenuBlocksGame;
    }

    [HarmonyPatch]
    internal static class MenuButtonPointerBlock
    {
        /// <summary>
        /// Same lookup as MenuManagerPause, here listing pointer and hover handlers plus two
        /// per-frame methods.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var t in new[]
            {
                ("MenuButton", "OnPointerEnter"), ("MenuButton", "OnPointerExit"),
                ("MenuButton", "OnPointerClick"), ("MenuButton", "OnHoverStart"),
                ("MenuButton", "OnHovering"),     ("MenuElementHover", "OnHoverStart"),
                ("MenuElementSaveFile", "Update"), ("MenuKeybind", "LateUpdate")
            })
            {
                var type = AccessTools.TypeByName(t.Item1);
                var m = type == null ? null : AccessTools.Method(type, t.Item2);
                if (m != null) yield return m;
            }
        }

        [HarmonyPrepare]
        private static bool Prepare() => TargetMethods().GetEnumerator().MoveNext();

        /// <summary>
        /// Skipping these while blocked keeps hover, click and keybind reactions from firing behind
        /// the panels.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix() => !RpgRuntime.MenuBlocksGame;
    }

    // ====================================================================
    //  Runs a patch's work; a failure is reported and never reaches the game.
    // ====================================================================
    internal static class PatchGuard
    {
        /// <summary>
        /// Runs the action right away on the caller's thread; an exception goes to Guard.Fail with
        /// the label, and the caller carries on as if the action had returned.
        /// </summary>
        public static void Run(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { Guard.Fail(what, e); }
        }
    }
}
