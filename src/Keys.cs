using System;
using System.Reflection;
using UnityEngine;

namespace TramRadio
{
    /// <summary>
    /// Key presses through the legacy Input manager, falling back to the Input
    /// System's Keyboard by reflection once the legacy manager throws.
    /// </summary>
    internal static class Keys
    {
        /// <summary>
        /// After the first failure, the Input System path is used for the rest of the process.
        /// </summary>
        private static bool legacy = true;

        internal static bool Down(KeyCode key)
        {
            if (legacy)
            {
                try { return Input.GetKeyDown(key); }
                catch (InvalidOperationException) { legacy = false; }
            }
            var keyboard = GameBridge.TypeNamed("UnityEngine.InputSystem.Keyboard")
                ?.GetProperty("current", BindingFlags.Public | BindingFlags.Static)
                ?.GetValue(null, null);
            if (keyboard == null) return false;
            // KeyCode.F8 maps to "f8Key". Names with no matching Keyboard member return false.
            var name = key.ToString().ToLowerInvariant() + "Key";
            if (key == KeyCode.Minus) name = "minusKey";
            if (key == KeyCode.Equals) name = "equalsKey";
            if (GameBridge.Member(GameBridge.Member(keyboard, name), "wasPressedThisFrame") is bool pressed) return pressed;
            return false;
        }
    }
}
