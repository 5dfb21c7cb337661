/*
 * Reads bits most significant first, fetching a byte from the buffer only when the previous byte's
 * eight bits are used up.
 */
using Common.IO;

namespace Common.Compression
{
    public class BitStreamReader
    {
        public BitStreamReader(SerializationBuffer sb)
        {
            m_sb = sb;

            m_bCurByte = 0;
            m_bCurBit = 0;
        }

        public bool NextBit()
        {
            // A zero mask means no bits are left, as at the start.
            if (m_bCurBit == 0)
            {
                m_bCurByte = m_sb.ReadByte();
                m_bCurBit = 1 << 7;
            }

            bool f = ((m_bCurBit & m_bCurByte) != 0);
            m_bCurBit >>= 1;

            return f;
        }

        private byte m_bCurByte;
        private byte m_bCurBit;
        private SerializationBuffer m_sb;
    }
}
