/*
 * Writes a non-negative integer as one zero per significant bit, then a one, then the bits below
 * the top bit, which is implied; the positive forms shift by one so that 1 takes a single bit.
 */
namespace Common.Compression
{
    public class GolombCoding
    {
        public static void EncodePositiveInteger(BitStreamWriter bsw, int x)
        {
            EncodeNonNegativeInteger(bsw, x - 1);
        }

        public static void EncodeNonNegativeInteger(BitStreamWriter bsw, int x)
        {
            int xtmp = x;
            int k = 0;

            // A negative x never shifts to zero, so x must be non-negative.
            while (xtmp != 0)
            {
                bsw.AddBit(false);
                xtmp >>= 1;
                k++;
            }
            bsw.AddBit(true);

            // Example: 5 (binary 101) has three significant bits, so it is written as 000 1 and
            // then 0 1, six bits in all; 0 is just 1 and 1 is 01.
            if (k > 1)
            {
                int test = 1 << (k - 2);
                while (test != 0)
                {
                    bool b = (x & test) != 0;
                    bsw.AddBit(b);
                    test >>= 1;
                }
            }
        }

        public static int DecodePositiveInteger(BitStreamReader bsr)
        {
            return DecodeNonNegativeInteger(bsr) + 1;
        }

        public static int DecodeNonNegativeInteger(BitStreamReader bsr)
        {
            int k = 0;
            while (!bsr.NextBit())
            {
                k++;
            }

            if (k == 0)
                return 0;
            if (k == 1)
                return 1;

            int x = (1 << (k - 1));

            int ix = (1 << (k - 2));

            while (ix != 0)
            {
                if (bsr.NextBit())
                    x |= ix;
                ix >>= 1;
            }

            return x;
        }
    }

}
