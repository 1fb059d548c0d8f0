/*
 * Hooks a list of named game methods with a first-priority Harmony prefix. The prefix reports
 * "Type.Method" to RpgRuntime.OnTransitionStart before the method body runs. Targets are looked up
 * by name at patch time: missing types or methods are skipped, and the class is not patched at all
 * when none is found.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG
{
    // Prefixes the game's level-change, restart, leave and loading methods so the mod learns that a scene
    // transition is starting.
    [HarmonyPatch]
    internal static class TransitionStartPatch
    {
        private static readonly (string, string)[] Targets =
        {
            ("RunManager", "ChangeLevel"),
            ("RunManager", "RestartScene"),
            ("RunManager", "LeaveToMainMenu"),
            ("RunManager", "SceneHandoffBegin"),
            ("RunManager", "SceneHandoffStart"),
            ("RunManager", "LeavePhotonRoom"),
            ("NetworkManager", "LeavePhotonRoom"),
            ("LoadingUI", "StartLoading"),
            ("GameDirector", "OutroStart"),
        };

        /// <summary>
        /// Yields every declared overload with the target name, skipping abstract and open generic
        /// methods. A missing type is skipped silently.
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var (type, method) in Targets)
            {
                var t = AccessTools.TypeByName(type);
                if (t == null) continue;
                foreach (var m in AccessTools.GetDeclaredMethods(t))
                    if (m.Name == method && !m.IsAbstract && !m.ContainsGenericParameters) yield return m;
            }
        }

        /// <summary>
        /// Returns false when none of the targets exist in the running game, so Harmony skips this
        /// class.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare() => TargetMethods().GetEnumerator().MoveNext();

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(MethodBase __originalMethod)
        {
            // Exceptions are swallowed and the prefix returns void, so the game's method always
            // runs. Priority First places this ahead of other prefixes on the same method.
            try { RpgRuntime.OnTransitionStart(__originalMethod.DeclaringType?.Name + "." + __originalMethod.Name); }
            catch { }
        }
    }
}
