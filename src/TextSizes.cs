using UnityEngine;

namespace RepoRPG
{
    // Scale factor for the global text size setting.
    internal static class TextSizes
    {
        public static float Scale(TextSize s) =>
            s == TextSize.Large ? 1.2f : s == TextSize.Small ? 0.85f : 1f;
    }
}
