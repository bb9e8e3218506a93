// Stand-in for UnityEngine.Random: seedable, deterministic (the engine reset seeds it).
using System;

namespace UnityEngine
{
    public static partial class Random
    {
        /// <summary>
        /// The generator always starts from seed 0 until InitState is called, whereas Unity seeds
        /// its Random with a random value at startup.
        /// </summary>
        static System.Random rng = new System.Random(0);
        static int seed;

        [Serializable]
        public struct State { [SerializeField] internal int s0; [SerializeField] internal long draws; }
        static long draws;

        public static void InitState(int newSeed) { seed = newSeed; rng = new System.Random(newSeed); draws = 0; }
        public static State state
        {
            get => new State { s0 = seed, draws = draws };
            // The state holds a seed and a count of draws, not Unity's generator words, so setting
            // it reseeds and replays that many draws, which takes time in proportion to the count.
            set { InitState(value.s0); for (long i = 0; i < value.draws; i++) Next(); }
        }
        static double Next() { draws++; return rng.NextDouble(); }

        /// <summary>Both ends inclusive, as Unity's float Range.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)Next() * (maxInclusive - minInclusive);
        /// <summary>Max exclusive, as Unity's int Range; min returned when max &lt;= min.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return minInclusive + (int)Math.Floor(Next() * (maxExclusive - minInclusive));
        }
        public static float value => (float)Next();
        public static Vector3 insideUnitSphere
        {
            get { Vector3 v; do { v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); } while (v.sqrMagnitude > 1f); return v; }
        }
        public static Vector2 insideUnitCircle
        {
            get { Vector2 v; do { v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); } while (v.sqrMagnitude > 1f); return v; }
        }
        public static Vector3 onUnitSphere
        {
            get { Vector3 v; do { v = insideUnitSphere; } while (v.sqrMagnitude < 1e-6f); return v.normalized; }
        }
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
        /// <summary>
        /// Unity's rotationUniform is uniform over all rotations, but this one reuses rotation,
        /// whose three independent Euler angles do not spread evenly.
        /// </summary>
        public static Quaternion rotationUniform => rotation;
        public static Color ColorHSV() => ColorHSV(0, 1, 0, 1, 0, 1, 1, 1);
        public static Color ColorHSV(float hueMin, float hueMax) => ColorHSV(hueMin, hueMax, 0, 1, 0, 1, 1, 1);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, 0, 1, 1, 1);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, valueMin, valueMax, 1, 1);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            var c = Color.HSVToRGB(Range(hueMin, hueMax), Range(saturationMin, saturationMax), Range(valueMin, valueMax), true);
            c.a = Range(alphaMin, alphaMax);
            return c;
        }
    }
}
