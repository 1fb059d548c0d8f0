using UnityEngine;

namespace RepoRPG
{
    /// <summary>The Hook's input, read through the game's own bindings: jump, crouch, and
    /// forward on the game's movement vector (rebound keys and gamepad stick count too).</summary>
    internal static class HookInput
    {
        public static bool Jump() { try { return SemiFunc.InputDown(InputKey.Jump); } catch { return false; } }
        public static bool Crouch() { try { return SemiFunc.InputDown(InputKey.Crouch); } catch { return false; } }
        public static bool Forward() { try { return SemiFunc.InputMovementY() > 0.5f; } catch { return false; } }
    }
}
