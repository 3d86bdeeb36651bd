// Stand-in for Unity's UnityEngine.Random: one seeded generator, so a run can be repeated.
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random s_rng = new System.Random(1);

        public static void InitState(int seed) { s_rng = new System.Random(seed); }

        /// <summary>0 to 1, both included.</summary>
        public static float value => (float)s_rng.NextDouble();

        /// <summary>min to max, both included.</summary>
        public static float Range(float min, float max) { return min + (max - min) * value; }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = Range(0f, Mathf.PI * 2f), r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
        }
    }
}
