/*
 * Wraps System.Random with a fixed seed, so equal seeds repeat the same double sequence.
 */
using System;

namespace Phoenix.Machine.Utils
{
    public class RandomSystem
    {
        private Random rand;

        public RandomSystem(int seed)
        {
            rand = new Random(seed);
        }

        public double NextDouble()
        {
            return rand.NextDouble();
        }
    }
}
