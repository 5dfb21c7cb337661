using System;

namespace Common.Numeric
{
    public class StandardRandom : IRandom
    {
        System.Random r;

        public StandardRandom()
        {
            InitializeGenerator(Environment.TickCount);
        }

        public StandardRandom(int iSeed)
        {
            InitializeGenerator(iSeed);
        }


        public void InitializeGenerator(int iSeed)
        {
            r = new Random(iSeed);
        }


        /// <summary>
        /// Next(65536) yields 16 bits per call. The shifted sum covers 0 through uint.MaxValue,
        /// which RandomUtils.NextDouble relies on.
        /// </summary>
        public uint NextRandom()
        {
            // I think just doing NextBytes(byte[4])->reinterpret as uint
            // would be better. But this works, and shouldn't be a bottleneck in practice.
            uint left = (uint)r.Next((int)(65535+1));
            uint right = (uint)r.Next((int)(65535+1));

            return (left << 16) + right;   // bitshift to separate the ints
        }

    }
}
