// Stand-in for the Unity engine's Random (value math only): written from the plug-in's calls, not from Unity's source.
using System;

namespace UnityEngine
{
    /// <summary>The engine's shared random numbers (UnityEngine.Random, not System.Random).</summary>
    public static class Random
    {
        static System.Random rng = new System.Random();
        static readonly object gate = new object();

        /// <summary>Starts the sequence again from a seed, so a run can be played again the same way.</summary>
        public static void InitState(int seed)
        {
            lock (gate) rng = new System.Random(seed);
        }

        static double Next()
        {
            lock (gate) return rng.NextDouble();
        }

        /// <summary>A float from min to max, both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = (float)Next();
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        /// <summary>An int from min up to but not including max; min when max is not above it.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return (int)(minInclusive + (long)(Next() * ((long)maxExclusive - minInclusive)));
        }

        /// <summary>A float from 0 to 1.</summary>
        public static float value => (float)Next();

        /// <summary>A point evenly spread inside the circle of radius 1.</summary>
        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = Next() * 2.0 * Math.PI, radius = Math.Sqrt(Next());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }
    }
}
