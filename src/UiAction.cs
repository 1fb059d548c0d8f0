using System;
using UnityEngine;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;

namespace RepoRPG
{
    /// <summary>One rendered button: its kind, label, click action (and whether it also
    /// answers a right click), and whether it's enabled.</summary>
    internal sealed class UiAction
    {
        public BtnKind Kind;
        public string Label = "";
        public Action Run;
        public bool Right;
        public bool Enabled = true;
        /// <summary>Shown as the tooltip when the button is disabled, saying why.</summary>
        public string Why = "";
    }
}
