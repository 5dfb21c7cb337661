using System.Collections;

namespace Common.Collections
{
  /// <summary>
  /// A row of bits that grows when a bit past its end is set; bits never set read as false.
  /// </summary>
  public class Bitmask
  {
    protected BitArray m_bits;

    public Bitmask() { m_bits = new BitArray(0); }

    public Bitmask(Bitmask b) { m_bits = new BitArray(b.m_bits); }

    public bool this[int i]
    {
      get { return i < m_bits.Length && m_bits[i]; }
      set
      {
        if (i >= m_bits.Length)
          m_bits.Length = i + 1;
        m_bits[i] = value;
      }
    }
  }
}
