using System;

namespace Common.Numeric
{
    /// <summary>
    /// Uniform random number generator.
    /// </summary>
    public class MersenneTwister : IRandom
    {
        /// <summary>
        /// The state is 624 words of 32 bits, and each word is twisted with the word 397 places
        /// ahead.
        /// </summary>
        private const uint c_u32ndBit = 0x80000000;
        private const uint c_u31LowerBitsMask = 0x7fffffff;

        public MersenneTwister()
        {
            // Seeded from Environment.TickCount, so instances created at the same tick produce the
            // same sequence.
            InitializeGenerator(Environment.TickCount);
        }

        /// <summary>
        /// Constructor parameter is the seed.
        /// </summary>
        /// <param name="iSeed">
        /// The seed that will be used to initialize the first state of the
        /// Mersenne Twister and be the start of the sequence of numbers.
        /// </param>
        public MersenneTwister(int iSeed)
        {
            InitializeGenerator(iSeed);
        }

        /// <summary>
        /// Seed the PRNG.
        /// </summary>
        /// <param name="iSeed">
        /// Use this int to seed the pseudo-random number generator and
        /// determines the start of the sequence.
        /// </param>
        public void InitializeGenerator(int iSeed)
        {
            uint u = (uint)iSeed;
            m_rguMTState[0] = u; //the first state is set to the seed
            // Seed 0 gives state words 0, 1, 69070; the products wrap modulo 2^32.
            for (int i = 1; i < 624; i++)
            {
                // each further state follows from the previous one by a linear congruential step
                u = m_rguMTState[i] = 69069u * u + 1u;
            }
            // Marks the state as used up so the first NextRandom regenerates all 624 words.
            m_iIndex = 624;
        }

        /// <summary>
        /// the actual RNG, returns a new 32-bit value.
        /// </summary>
        /// <returns></returns>
        public uint NextRandom()
        {
            uint u;
            if (m_iIndex >= 624)
            {
                // This is a 32-bit value
                uint[] rgu = m_rguMTState;
                int i;

                // This is done block-at-a-time for efficiency
                for (i = 0; i < 227; i++)
                {
                    // Joins the top bit of word i with the low 31 bits of word i + 1; for i below
                    // 227 = 624 - 397 the partner i + 397 still holds its old value.
                    u = (c_u32ndBit & rgu[i + 0]) + (c_u31LowerBitsMask & rgu[i + 1]);
                    // An odd u also XORs in the twist constant.
                    if (1 == (u & 1))
                        rgu[i] = (rgu[i + 397] ^ (u >> 1) ^ 0x9908b0df);
                    else
                        rgu[i] = rgu[i + 397] ^ (u >> 1);
                }

                unchecked
                {
                    // From 227 on, i - 227 equals i + 397 modulo 624, so these partners are words
                    // already regenerated in this pass.
                    for (; i < 623; i++)
                    {
                        u = (c_u32ndBit & rgu[i + 0]) + (c_u31LowerBitsMask & rgu[i + 1]);
                        if (1 == (u & 1))
                            rgu[i] = (rgu[i - 227] ^ (u >> 1) ^ 0x9908b0df);
                        else
                            rgu[i] = rgu[i - 227] ^ (u >> 1);
                    }

                    // The last MT state is the XOR of the most and the least significant bits
                    // of the first seed in the MT state, which are operated on as above.
                    u = (c_u32ndBit & rgu[623]) + (c_u31LowerBitsMask & rgu[0]);
                    if (1 == (u & 1))
                        rgu[623] = (rgu[623 - 227] ^ (u >> 1) ^ 0x9908b0df);
                    else
                        rgu[623] = rgu[623 - 227] ^ (u >> 1);
                }
                m_iIndex = 0;
            }


            // Read, then advance; each tempering step below is invertible, so distinct state words
            // give distinct outputs.
            u = m_rguMTState[m_iIndex++];

            // The initial XORs are made that create more entropy by tempering the bits
            // of the ints sent from the MT’s state vector.
            //
            // The XORs of u with u bit-shifted need to be bit-wise ANDed to preserve
            // the tail spins that the shifts would create. The values used as operands
            // follow the shifting operators, e.g., here (u << 7) & 2636928640, 2636928640
            // is the operand. The ANDing creates the dither in the off or 0 bits with 
            // these dedicated values and only the ones that satisfy the shift will survive.

            u ^= u >> 11;               // Tempering step 1.
            u ^= (u << 7) & 2636928640; // Tempering step 2.
            u ^= (u << 15) & 4022730752; // Tempering step 3.
            u ^= u >> 18;               // Tempering step 4.
            return u;
        }


        /// <summary>
        /// state vector.
        /// </summary>
        protected uint[] m_rguMTState = new uint[624];
        protected uint m_uY;
        protected int m_iIndex; //what number we’re currently on
    }
}
