/*
 * Scans the IL of every method and constructor in other assemblies that reference Photon, on a
 * background thread some seconds after RunSoon is called, stepping through the bytes with an
 * opcode table that BuildOps builds once. Run walks assemblies and types and passes each method to
 * CheckMethod, which adds at most one description to a shared list. Run then logs either one
 * summary line or one warning per entry, so the only outcome is log output.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Threading;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG
{
    // Looks through every other loaded assembly that references Photon for
    // methods that raise events, or read EventData.Code, together with an
    // integer constant in the block of event codes this mod keeps, and logs
    // each such method as a possible conflict.
    internal static class NetCodeCheck
    {
        /// <summary>
        /// Opcode table keyed by OpCode.Value, filled once by BuildOps before any CheckMethod call;
        /// while it is null, CheckMethod returns without reporting anything.
        /// </summary>
        private static Dictionary<short, System.Reflection.Emit.OpCode> _ops;

        public static void RunSoon()
        {
            // IsBackground keeps this thread from holding the process open, and any exception,
            // including one from Run, becomes one warning instead of escaping the thread.
            new Thread(() =>
            {
                try
                {
                    // Only assemblies already loaded when this eight-second wait ends are scanned.
                    Thread.Sleep(8000);
                    Run();
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("Network code check couldn't run: " + e.Message);
                }
            })
            { IsBackground = true, Name = "RepoRPG code check" }.Start();
        }

        private static void Run()
        {
            BuildOps();
            var self = typeof(NetCodeCheck).Assembly;
            var found = new List<string>();
            int networkMods = 0;
            foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm == self || asm.IsDynamic) continue;
                bool mod = false;
                try
                {
                    // An assembly is scanned only if it references an assembly whose name starts
                    // with Photon; one whose references can't be read is skipped.
                    foreach (var r in asm.GetReferencedAssemblies())
                        if (r.Name.StartsWith("Photon", System.StringComparison.Ordinal)) { mod = true; break; }
                }
                catch { continue; }
                if (!mod) continue;
                networkMods++;
                System.Type[] types;
                // When some types fail to load, the ones that did load are still scanned; the
                // exception's array holds null for each failure.
                try { types = asm.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException rle)
                { types = System.Array.FindAll(rle.Types, x => x != null); }
                catch { continue; }
                foreach (var type in types)
                {
                    System.Reflection.MethodBase[] methods;
                    try
                    {
                        // DeclaredOnly lists each method once, on its declaring type, rather than
                        // again on every subclass; constructors are added because their bodies can
                        // raise events too.
                        var ml = new List<System.Reflection.MethodBase>(type.GetMethods(
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                            | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static
                            | System.Reflection.BindingFlags.DeclaredOnly));
                        ml.AddRange(type.GetConstructors(
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                            | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static
                            | System.Reflection.BindingFlags.DeclaredOnly));
                        methods = ml.ToArray();
                    }
                    catch
                    {
                        continue;
                    }
                    foreach (var m in methods)
                    {
                        try { CheckMethod(asm, type, m, found); }
                        catch
                        {
                            // A method we can't read back is skipped.
                        }
                    }
                }
            }
            if (found.Count == 0)
            {
                Plugin.Log.LogInfo(
                    $"Network code check: no conflicts. RepoRPG uses event {NetCodes.Event} (keeps {NetCodes.BlockFirst}-{NetCodes.BlockLast}); "
                    + $"{networkMods} other assembly(ies) using Photon checked (a mod that sends through its own helper method may not be seen; "
                    + "events on our code that aren't ours are still caught and ignored at runtime).");
            }
            else
            {
                foreach (var f in found)
                    Plugin.Log.LogWarning(
                        $"Network code conflict: {f}. RepoRPG uses event {NetCodes.Event}; its messages are checked and other mods' events on it are ignored, "
                        + "but tell the mod authors so one of you can move.");
            }
        }

        private static void CheckMethod(System.Reflection.Assembly asm, System.Type type, System.Reflection.MethodBase m, List<string> found)
        {
            byte[] il;
            // GetMethodBody returns null for methods with no IL body, such as abstract or extern
            // ones, and those are skipped.
            try { il = m.GetMethodBody()?.GetILAsByteArray(); } catch { return; }
            if (il == null || il.Length == 0) return;

            // One decode pass collects the integer constants the method loads
            // and whether it raises an event or reads EventData.Code. Only a
            // method doing one of those, with a constant in our block, counts.
            var ops = _ops;
            var ints = new List<int>();
            bool callsRaise = false;
            bool readsCode = false;
            int i = 0;
            while (i < il.Length)
            {
                // Two-byte opcodes start with 0xFE; OR-ing the second byte into 0xFE00 and casting
                // to short gives the negative OpCode.Value those opcodes carry, so one table
                // serves both kinds.
                short sc = il[i] == 0xFE && i + 1 < il.Length ? (short)(0xFE00 | il[i + 1]) : il[i];
                if (ops == null || !ops.TryGetValue(sc, out var oc)) return;   // can't decode: stand aside
                i += oc.Size;
                int val = 0;
                switch (oc.OperandType)
                {
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineVar:
                        i += 1; break;
                    // ldc.i4.s carries a signed byte and can only load -128 to 127, so a constant
                    // in the 150-153 block can only arrive through ldc.i4, whose operand is read
                    // in the default branch.
                    case OperandType.ShortInlineI:
                        val = (sbyte)il[i]; i += 1; break;
                    case OperandType.InlineVar:
                        i += 2; break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        i += 8; break;
                    case OperandType.ShortInlineR:
                        i += 4; break;
                    // A switch operand is a 4-byte count n followed by n 4-byte targets: for n = 3
                    // the index moves 4 + 12 = 16 bytes.
                    case OperandType.InlineSwitch:
                        int n = System.BitConverter.ToInt32(il, i);
                        i += 4 + 4 * n; break;
                    case OperandType.InlineNone:
                        break;
                    // Every remaining operand kind, such as ldc.i4 values, long branch targets,
                    // and tokens for methods, fields, types and strings, is 4 bytes, so val is
                    // either the integer constant or the token resolved below.
                    default:
                        val = System.BitConverter.ToInt32(il, i);
                        i += 4; break;
                }
                // ldc.i4.0 through ldc.i4.8 have consecutive opcode values and no operand, so the
                // constant is the distance from ldc.i4.0; ldc.i4.m1 is not collected.
                if (oc == OpCodes.Ldc_I4 || oc == OpCodes.Ldc_I4_S) ints.Add(val);
                else if (oc.Value >= OpCodes.Ldc_I4_0.Value && oc.Value <= OpCodes.Ldc_I4_8.Value)
                    ints.Add(oc.Value - OpCodes.Ldc_I4_0.Value);
                else if (oc == OpCodes.Call || oc == OpCodes.Callvirt)
                {
                    try
                    {
                        // Matching is by name only: any method named RaiseEvent or OpRaiseEvent
                        // counts as sending, whatever type declares it, while reading Code also
                        // needs the declaring type to be named EventData.
                        var target = m.Module.ResolveMethod(val);
                        if (target?.Name == "RaiseEvent" || target?.Name == "OpRaiseEvent") callsRaise = true;
                        if (target?.Name == "get_Code" && target.DeclaringType?.Name == "EventData")
                            readsCode = true;
                    }
                    catch
                    {
                        // A method we can't resolve isn't counted.
                    }
                }
                else if (oc == OpCodes.Ldfld)
                {
                    try
                    {
                        var f = m.Module.ResolveField(val);
                        if (f?.Name == "Code" && f.DeclaringType?.Name == "EventData")
                            readsCode = true;
                    }
                    catch
                    {
                        // A field we can't resolve stops counting.
                    }
                }
            }
            if (!callsRaise && !readsCode) return;

            // Any collected constant counts, whatever it is used for, and the first one inside the
            // block produces the only entry for this method. Example: a method that loads 151 and
            // calls RaiseEvent gives "Asm (Ns.Type.Method) sends event 151"; when a method both
            // sends and reads Code, "sends" is used.
            foreach (int v in ints)
            {
                if (v < NetCodes.BlockFirst || v > NetCodes.BlockLast) continue;
                found.Add(
                    $"{asm.GetName().Name} ({type.FullName}.{m.Name}) {(callsRaise ? "sends" : "listens for")} event {v}");
                return;
            }
        }

        private static void BuildOps()
        {
            if (_ops != null) return;
            var ops = new Dictionary<short, System.Reflection.Emit.OpCode>();
            // Each public static field of OpCodes holds an OpCode, stored under its Value so
            // CheckMethod can look up the bytes it reads.
            foreach (var f in typeof(System.Reflection.Emit.OpCodes).GetFields(
                         System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                if (f.GetValue(null) is System.Reflection.Emit.OpCode c) ops[c.Value] = c;
            _ops = ops;
        }
    }
}
