/*
 * Packs bits into bytes most significant bit first and writes each byte once all eight bits are
 * set; Flush, which Dispose calls, writes a partly filled last byte with its unused low bits as
 * zeros.
 */
using System;
using Common.IO;
using Common.Collections;

namespace Common.Compression
{
    public class BitStreamWriter : IDisposable
    {
        public BitStreamWriter(SerializationBuffer sb)
        {
            m_bCur = 0;
            m_bCurBit = 1 << 7;
            m_sb = sb;
        }

        public void AddBit(bool f)
        {
            if (f)
                m_bCur |= m_bCurBit;

            m_bCurBit >>= 1;

            // The mask has shifted past the lowest bit, so the byte is complete and both fields
            // reset for the next byte.
            if (m_bCurBit == 0)
            {
                m_sb.WriteByte(m_bCur);
                m_bCur = 0;
                m_bCurBit = 1 << 7;
            }
        }

        public void Flush()
        {
            if (m_bCurBit != (1 << 7))
                m_sb.WriteByte(m_bCur);
        }

        // not efficient
        public void AddBitmask(Bitmask b, int iLength)
        {
            for (int i = 0; i < iLength; i++)
            {
                AddBit(b[i]);
            }
        }

        public void Dispose()
        {
            Flush();
        }

        private byte m_bCur, m_bCurBit;
        private SerializationBuffer m_sb;
    }
}
