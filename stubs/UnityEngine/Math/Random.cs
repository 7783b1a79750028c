// Stand-in for Unity's random numbers: not the real UnityEngine.
namespace UnityEngine
{
    public static partial class Random
    {
        private static readonly System.Random source = new System.Random();
        /// <summary>Uniform in [0, 1].</summary>
        public static float value => (float)source.NextDouble();
    }
}
