/*
 * A range whose ends may each be absent; updates return a new range and only ever widen it, and
 * membership is inclusive at both ends, with a missing end treated as unbounded.
 */
using System;

namespace Common.Collections
{
  public class TwoEndedRange<T> where T : IComparable<T>
  {
    protected bool m_fHasLow = false;
    protected bool m_fHasHigh = false;
    protected T m_tLow;
    protected T m_tHigh;
    
    public TwoEndedRange() { }
    public TwoEndedRange<T> UpdateLow(T t)
    {
      var nue = new TwoEndedRange<T>();
      nue.m_fHasHigh = m_fHasHigh;
      nue.m_tHigh = m_tHigh;
      nue.m_fHasLow = true;
      // The low end only moves down: with low 5, UpdateLow(3) gives 3, but UpdateLow(8) keeps 5.
      nue.m_tLow = !m_fHasLow || t.CompareTo(m_tLow) < 0 ? t : m_tLow;
      return nue;
    }
    public TwoEndedRange<T> UpdateHigh(T t)
    {
      var nue = new TwoEndedRange<T>();
      nue.m_fHasLow = m_fHasLow;
      nue.m_tLow = m_tLow;
      nue.m_fHasHigh = true;
      nue.m_tHigh = !m_fHasHigh || t.CompareTo(m_tHigh) > 0 ? t : m_tHigh;
      return nue;
    }
    public bool IsInsideRange(T t)
    {
      if (m_fHasLow)
      {
        if (t.CompareTo(m_tLow) < 0) return false;
      }
      if (m_fHasHigh)
      {
        if (t.CompareTo(m_tHigh) > 0) return false;
      }
      return true;
    }
  }
}
