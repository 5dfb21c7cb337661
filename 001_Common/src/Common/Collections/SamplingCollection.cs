using System;
using System.Collections.Generic;

namespace Common.Collections
{
  /// <summary>
  /// A uniform random sample of fixed size from a stream of items (reservoir sampling).
  /// Null items are not part of the stream: PhraseTable offers its "no previous line yet" null.
  /// </summary>
  public class SamplingCollection<T>
  {
    protected List<T> m_sample = new List<T>();
    protected int m_iSize;
    protected long m_cSeen;
    protected Random m_rand;

    public SamplingCollection(int size)
    {
      m_iSize = size;
      m_rand = new Random();
    }

    public SamplingCollection(int size, int seed)
    {
      m_iSize = size;
      m_rand = new Random(seed);
    }

    public void AddToSample(T t)
    {
      if (t == null)
        return;
      m_cSeen++;
      if (m_sample.Count < m_iSize)
      {
        m_sample.Add(t);
        return;
      }
      long j = m_rand.NextInt64(m_cSeen);
      if (j < m_iSize)
        m_sample[(int)j] = t;
    }

    public IEnumerable<T> SampledSet { get { return m_sample; } }
  }
}
