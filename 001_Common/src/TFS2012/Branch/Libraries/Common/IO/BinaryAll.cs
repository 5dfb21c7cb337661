 /*
  * Streams typed binary records out of a file and writes a sequence of them back, both through a
  * SerializationBuffer opened for one direction. Reading calls ReadBinary on the single instance
  * held in the constructor until it returns null. Writing calls WriteBinary on each item, and both
  * directions print the record count to the console.
  */
 namespace Common.IO {
 #region Using Directives

 using System;
  using System.Collections.Generic;
  using System.IO;
  #endregion Using Directives

 /// <summary>
    /// Reads and writes all binary records of a file
    /// </summary>
    public class BinaryAll<T> where T : IReadWriteBinary
    {
        /// <summary>
        /// Only used to pull records; the same instance serves every ReadAll call, and whatever
        /// ReadBinary returns is cast to T.
        /// </summary>
        private T m_reader;

        public BinaryAll(T reader)
        {
            m_reader = reader;
        }

        /// <summary>
        /// Lazy: the file is opened on the first MoveNext, and the count line prints only when
        /// enumeration reaches the null end, not when the caller stops early.
        /// </summary>
        public IEnumerable<T> ReadAll(string sFilename)
        {
            int iCount = 0;
            using (SerializationBuffer sb = new SerializationBuffer(sFilename, FileAccess.Read))
            {
                object o;
                while ((o = m_reader.ReadBinary(sb)) != null)
                {
                    iCount++;
                    yield return (T)o;
                }
            }

            Console.WriteLine("{0:#,0} objects read from {1}", iCount, sFilename);
        }

        /// <summary>
        /// Eager: enumerates E fully, closes the buffer and returns the number of items written, 0
        /// for an empty sequence.
        /// </summary>
        public long WriteAll(IEnumerable<T> E, string sFilename)
        {
            long nCount = 0;
            using (SerializationBuffer sb = new SerializationBuffer(sFilename, FileAccess.Write))
            {
                foreach (T item in E)
                {
                    nCount++;
                    item.WriteBinary(sb);
                }
            }

            Console.WriteLine("{0:#,0} objects written to {1}", nCount, sFilename);
            return nCount;
        }
    } // class

} // Common.IO
