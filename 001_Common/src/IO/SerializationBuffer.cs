/*
 * Wraps the stream in a BufferedStream and, by the access given at construction, a BinaryReader or
 * a BinaryWriter, so only the matching Read or Write methods work. Each array is an int count
 * followed by its items, and each Write method pairs with the Read method of the same type.
 * Dispose flushes the writer, then the buffer, and closes the underlying stream only when the
 * buffer owns it.
 */
using System;
using System.IO;

namespace Common.IO
{
    /// <summary>
    /// Reads or writes a binary file of numbers, strings and length-prefixed arrays. Reading past the end throws
    /// EndOfStreamException.
    /// </summary>
    public class SerializationBuffer : IDisposable
    {
        Stream m_stream;
        BinaryReader m_reader;
        BinaryWriter m_writer;
        bool m_ownsStream;

        /// <summary>
        /// Opens the file to read, or creates or empties it to write, owning the stream, with a
        /// 65536-byte buffer.
        /// </summary>
        public SerializationBuffer(string path, FileAccess access)
            : this(access == FileAccess.Read ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read) : new FileStream(path, FileMode.Create, FileAccess.Write),
                   access, true, 65536)
        {
        }

        public SerializationBuffer(Stream stream, FileAccess access, bool ownsStream, int bufferSize)
        {
            // The reader or writer is made with leaveOpen true, so closing the stream is left to
            // Dispose and m_ownsStream.
            m_stream = new BufferedStream(stream, bufferSize);
            m_ownsStream = ownsStream;
            if (access == FileAccess.Read)
                m_reader = new BinaryReader(m_stream, System.Text.Encoding.UTF8, true);
            else
                m_writer = new BinaryWriter(m_stream, System.Text.Encoding.UTF8, true);
        }

        public long Position
        {
            // The buffered stream's position, which counts bytes read or written through the
            // buffer whether flushed or not.
            get { return m_stream.Position; }
        }

        public int ReadInt() { return m_reader.ReadInt32(); }
        public ushort ReadShort() { return m_reader.ReadUInt16(); }
        public byte ReadByte() { return m_reader.ReadByte(); }
        public float ReadFloat() { return m_reader.ReadSingle(); }
        public double ReadDouble() { return m_reader.ReadDouble(); }
        /// <summary>
        /// Reads a length-prefixed UTF-8 string in the form WriteString writes.
        /// </summary>
        public string ReadString() { return m_reader.ReadString(); }

        public int[] ReadIntArray()
        {
            // The count comes first: a count of 3 followed by three ints gives a three-item array;
            // a file that ends early throws EndOfStreamException.
            var a = new int[ReadInt()];
            for (int i = 0; i < a.Length; i++)
                a[i] = ReadInt();
            return a;
        }

        public float[] ReadFloatArray()
        {
            var a = new float[ReadInt()];
            for (int i = 0; i < a.Length; i++)
                a[i] = ReadFloat();
            return a;
        }

        public double[] ReadDoubleArray()
        {
            var a = new double[ReadInt()];
            for (int i = 0; i < a.Length; i++)
                a[i] = ReadDouble();
            return a;
        }

        public void WriteInt(int i) { m_writer.Write(i); }
        public void WriteShort(short s) { m_writer.Write(s); }
        public void WriteByte(byte b) { m_writer.Write(b); }
        public void WriteFloat(float f) { m_writer.Write(f); }
        public void WriteDouble(double d) { m_writer.Write(d); }
        public void WriteString(string s) { m_writer.Write(s); }

        public void WriteIntArray(int[] a)
        {
            // The length prefix tells ReadIntArray how many items to read; an empty array writes
            // only 0.
            WriteInt(a.Length);
            foreach (int i in a)
                WriteInt(i);
        }

        public void WriteFloatArray(float[] a)
        {
            WriteInt(a.Length);
            foreach (float f in a)
                WriteFloat(f);
        }

        public void WriteDoubleArray(double[] a)
        {
            WriteInt(a.Length);
            foreach (double d in a)
                WriteDouble(d);
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            // A null stream marks the buffer as disposed, so a second Dispose or Close does
            // nothing.
            if (m_stream == null)
                return;
            // The writer flushes into the buffer before the buffer flushes into the stream; in the
            // other order the writer's last bytes could stay behind.
            if (m_writer != null)
                m_writer.Flush();
            m_stream.Flush();
            // A stream the caller owns is flushed but left open for the caller.
            if (m_ownsStream)
                m_stream.Dispose();
            m_stream = null;
        }
    }
}
