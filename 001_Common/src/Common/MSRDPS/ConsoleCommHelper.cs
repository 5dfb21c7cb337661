/*
 * Carries a line-plus-binary-payload protocol over raw standard input and output. The nested
 * Buffer queues bytes read from stdin, and ReadLine and ReadData both drain that one queue, so
 * bytes read past a newline stay there for the next call. Writes go straight to stdout and are
 * flushed each time.
 */
using System;
using System.IO;
using System.Text;

using System.Threading;

namespace Common.MSRDPS
{
	public class ConsoleCommHelper
	{
		/// <summary>
		/// Holds unconsumed bytes at the front of a 4096-byte array; m_iCount is how many are
		/// valid, and every extraction shifts the rest down to index 0.
		/// </summary>
		protected class Buffer
		{
			protected Stream m_stream;
			protected byte[] m_rgb;
			protected int m_iCount;

			protected AsyncCallback m_callback;
			protected ManualResetEvent m_mre = new ManualResetEvent(false);

			public Buffer(Stream s)
			{
				m_stream = s;
				m_rgb = new byte[4096];
				m_iCount = 0;

				m_callback = new AsyncCallback(Finished);
			}

			public void FillIfEmpty()
			{
				if (Empty) {
					if (!Fill()) {
						throw new Exception("Hit EOF when reading data!");
					}
				}
			}

			public bool Empty {
				get {
					return (m_iCount == 0);
				}
			}

			/// <summary>
			/// Appends to the free tail starting at m_iCount. The callback only signals the event;
			/// EndRead then gives the byte count, and 0 means end of stream.
			/// </summary>
			public bool Fill()
			{
				int iSize = m_rgb.Length - m_iCount;
				m_mre.Reset();
				IAsyncResult iar = m_stream.BeginRead(m_rgb,m_iCount,iSize,m_callback,this);
				// 10-minute timeout
				if (!m_mre.WaitOne(600000,false)) {
					throw new Exception("Timed out waiting for new line!");
				}
				
				int iRead = m_stream.EndRead(iar);
				m_iCount += iRead;

				return (iRead > 0);
			}

			protected void Finished(IAsyncResult iar)
			{
				m_mre.Set();
			}

			public int Available {
				get {
					return m_iCount;
				}
			}

			public void Extract(byte[] rgbDest, int iOffset, int iCount)
			{
				if (iCount > m_iCount) {
					throw new Exception("Attempt to extract more data than is available!");
				}

				Array.Copy(m_rgb,0,rgbDest,iOffset,iCount);
				int iNew = m_iCount - iCount;
				// Shifts leftover bytes to the front. For example, with 10 bytes held and 4
				// extracted, bytes 4..9 move to 0..5 and m_iCount becomes 6.
				Array.Copy(m_rgb,iCount,m_rgb,0,iNew);
				m_iCount = iNew;
			}

			public string ExtractAsString(Encoding e, int iCount)
			{
				if (iCount > m_iCount) {
					throw new Exception("Attempt to extract more data than is available!");
				}

				string s = e.GetString(m_rgb,0,iCount);
				int iNew = m_iCount - iCount;
				Array.Copy(m_rgb,iCount,m_rgb,0,iNew);
				m_iCount = iNew;

				return s;
			}

			public string ExtractAsString(Encoding e)
			{
				string s = e.GetString(m_rgb,0,m_iCount);
				m_iCount = 0;
				return s;
			}

			public int ByteIndex(byte b)
			{
				for (int i = 0; i < m_iCount; i++) {
					if (m_rgb[i] == b) {
						return i;
					}
				}

				return -1;
			}
		}

		protected Encoding m_encASCII;
		protected byte m_bNewline;

		protected Stream m_streamOut;
		protected Stream m_streamIn;
		protected Buffer m_buffer;

		public ConsoleCommHelper()
		{
			m_encASCII = Encoding.ASCII;
			m_bNewline = m_encASCII.GetBytes("\n")[0];

			m_streamIn = Console.OpenStandardInput();
			m_streamOut = Console.OpenStandardOutput();

			// Standard input and output carry the protocol, so Console.ReadLine() and
			// Console.WriteXXX() must not touch them; redirect the console reader and writer.
			System.Console.SetIn(new StreamReader(new System.IO.MemoryStream()));
			System.Console.SetOut(System.Console.Error);

			m_buffer = new Buffer(m_streamIn);
		}

		/// <summary>
		/// Returns text up to and including the newline byte. If no newline is buffered, the whole
		/// buffer is appended and another read is awaited.
		/// </summary>
		public string ReadLine()
		{
			StringBuilder sb = new StringBuilder();

			while (true) {
				m_buffer.FillIfEmpty();
				int i = m_buffer.ByteIndex(m_bNewline);
				if (i == -1) {
					sb.Append(m_buffer.ExtractAsString(m_encASCII));
				} else {
					sb.Append(m_buffer.ExtractAsString(m_encASCII,i+1));
					break;
				}
			}

			return sb.ToString();
		}

		public byte[] ReadData(int iLength)
		{
			byte[] rgb = new byte[iLength];

			int iOffset = 0;
			while (iOffset < iLength) {
                m_buffer.FillIfEmpty();
                // Takes any bytes left over from an earlier ReadLine first, and refills only when
                // the buffer is empty.
                int iCountToRead = Math.Min(iLength - iOffset, m_buffer.Available);
				m_buffer.Extract(rgb,iOffset,iCountToRead);
				iOffset += iCountToRead;
			}

			return rgb;
		}

		/// <summary>
		/// Adds no line terminator; callers include the newline in s.
		/// </summary>
		public void WriteLine(string s)
		{
			WriteData(m_encASCII.GetBytes(s));
		}

		public void WriteData(byte[] rgb)
		{
			m_streamOut.Write(rgb,0,rgb.Length);
			m_streamOut.Flush();
		}
	}
}
