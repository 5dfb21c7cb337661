/*
 * Wraps an array so that an index outside its bounds yields default(O) instead of throwing.
 */
namespace Common.DependencyParsing.DependencyLabeling
{
    public class ArrayOutputView<O> : IOutputView<O>
    {
        private O[] m_arr;

        public ArrayOutputView(O[] arr)
        {
            m_arr = arr;
        }

        public O this[int i]
        {
            get
            {
                if (i < 0 || i >= m_arr.Length) return default(O);
                return m_arr[i];
            }
        }
    }
}
