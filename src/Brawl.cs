/*
 * Defines a serializable brawl settings record with default values, and builds the Hook's seven
 * reticle textures in code. HookReticles.Ensure must run before any of its static textures is
 * read. Each texture comes from Make, which turns a shape test over the unit square into a 32 by
 * 32 white-on-transparent image.
 */
using System;
using UnityEngine;

namespace RepoRPG
{
    [Serializable]
    public class BrawlFile
    {
        public int version = 1;
        public string[] neverAttack = Array.Empty<string>();
        public string[] neverTarget = Array.Empty<string>();
        public int[] hitDamage = { 10, 18, 28 };
        public float hitEvery = 1.2f;
        public float reach = 2.6f;
        public float search = 15f;
        public int maxFights = 6;
    }

    /// <summary>Small reticle textures for the Hook, made in code.</summary>
    internal static class HookReticles
    {
        public static Texture2D Ring, Up, Down, Bar, Bracket, Cross, Dot;

        public static void Ensure()
        {
            // Ring is assigned first, so a non-null Ring marks the set as built and later calls
            // return at once.
            if (Ring != null) return;
            Ring = Make((u, v) =>
            {
                float d = Mathf.Sqrt((u - .5f) * (u - .5f) + (v - .5f) * (v - .5f));
                return d < .42f && d > .30f;
            });
            Up = Make((u, v) => Chevron(u, 1f - v));
            Down = Make((u, v) => Chevron(u, v));
            Bar = Make((u, v) => Mathf.Abs(v - .5f) < .07f && Mathf.Abs(u - .5f) < .42f || Mathf.Abs(v - .38f) < .06f && Mathf.Abs(u - .5f) < .06f);
            Bracket = Make((u, v) =>
            {
                // corner brackets: two short bars at each corner
                bool h = (Mathf.Abs(u - .12f) < .06f || Mathf.Abs(u - .88f) < .06f) && Mathf.Abs(v - .5f) < .40f;
                bool vv = (Mathf.Abs(v - .10f) < .06f || Mathf.Abs(v - .90f) < .06f) && (u < .30f || u > .70f) && u > .06f && u < .94f;
                return h || vv;
            });
            Cross = Make((u, v) => (Mathf.Abs(u - v) < .08f || Mathf.Abs(u + v - 1f) < .08f) && Mathf.Abs(u - .5f) < .40f);
            Dot = Make((u, v) => ((u - .5f) * (u - .5f) + (v - .5f) * (v - .5f)) < .16f);
        }

        /// <summary>
        /// True near a V whose centre line is v = 0.25 + 0.9·|u − 0.5|. At u = 0.5 the line sits at
        /// v = 0.25, and at the cut-off d = 0.42 it reaches about 0.63. The stroke is 0.16 thick.
        /// Up passes 1 − v, which mirrors the same shape.
        /// </summary>
        private static bool Chevron(float u, float v)
        {
            float c = .25f;
            float d = Mathf.Abs(u - .5f);
            if (d > .42f) return false;
            float bias = c + d * .9f;                       // the ^ / v shape in v
            return (Mathf.Abs(v - bias) < .08f);
        }

        private static Texture2D Make(Func<float, float, bool> inside)
        {
            const int N = 32;
            Texture2D t = new Texture2D(N, N, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
            // Each pixel is tested at its centre, (x + 0.5) / 32, so u and v run from about 0.016
            // to 0.984 and never reach 0 or 1. Apply uploads the finished pixels.
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                    t.SetPixel(x, y, inside((x + .5f) / N, (y + .5f) / N) ? Color.white : new Color(1, 1, 1, 0));
            t.Apply();
            return t;
        }
    }
}
