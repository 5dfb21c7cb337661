using System.Collections.Generic;

namespace Common.Text
{
    /// <summary>
    /// Maps the ids of a source vocab to the ids of the same strings in a target vocab (-1 when the target
    /// lacks the string), working each one out the first time it is asked for. Flush forgets them.
    /// </summary>
    public class VocabMapper : IVocabMapper
    {
        const int NotMapped = int.MinValue;

        IVocab m_source;
        IVocab m_target;
        bool m_fEncode = false;
        List<int> m_map = new List<int>();

        public VocabMapper(IVocab source, IVocab target)
        {
            m_source = source;
            m_target = target;
        }

        /// <summary>
        /// Whether a source string missing from the target is encoded into it instead of mapping to -1.
        /// </summary>
        public bool EncodeDuringMapping
        {
            get { return m_fEncode; }
            set { m_fEncode = value; }
        }

        public IVocab SourceVocab
        {
            get { return m_source; }
        }

        public IVocab TargetVocab
        {
            get { return m_target; }
        }

        public void Flush()
        {
            lock (m_map)
                m_map.Clear();
        }

        public int this[int i]
        {
            get
            {
                if (i == m_source.Unk)
                    return m_target.Unk;
                lock (m_map)
                {
                    while (m_map.Count <= i)
                        m_map.Add(NotMapped);
                    if (m_map[i] == NotMapped)
                        m_map[i] = m_fEncode ? m_target.Encode(m_source[i]) : m_target.Lookup(m_source[i]);
                    return m_map[i];
                }
            }
        }

        public int TargetToSource(int i)
        {
            if (i == m_target.Unk)
                return m_source.Unk;
            return m_source.Lookup(m_target[i]);
        }
    }
}
