/*
 * Detects a file's encoding from its leading byte-order mark: IsUnicode looks for the UTF-16
 * little-endian mark FF FE and IsUTF8 for the UTF-8 mark EF BB BF, and both open the file through
 * one shared static RetryFile.
 */
namespace Common.Text
{
	using System;

	public class FileTest
	{
		static private IO.RetryFile _retry = new IO.RetryFile(5, new TimeSpan(0, 0, 60));
		
		//returns true is file is unicode
		public static bool IsUnicode(string sFilename)
		{
			var bFlag = false;

			try
			{
				using (var io = _retry.OpenRead(sFilename))
				{
					// A null stream, or a file shorter than the mark, leaves the result false.
					if (io != null)
					{
						var b = new byte[2];
                        if (io.Read(b, 0, 2) == 2)
                        {
                            if (b[0] == 0xff && b[1] == 0xfe) //unicode
                                bFlag = true;
                        }
					}
				}
			}
			catch (Exception e)
			{
				Utils.Logger.WriteLine(e.ToString());
				// Logs and rethrows, so read failures reach the caller here, unlike in IsUTF8.
				throw;
			}

			return bFlag;
		}

		//returns true is file is unicode8
		public static bool IsUTF8(string sFilename)
		{
			var bFlag = false;

			try
			{
				using (var io = _retry.OpenRead(sFilename))
				{
					if (io != null)
					{
						var b = new byte[3];
						if (io.Read(b, 0, 3) == 3 &&
                                b[0] == 0xEF && b[1] == 0xBb && b[2] == 0xBF) //UTF8
                        {
                            bFlag = true;
                        }
					}
				}
			}
			catch (Exception e)
			{
                // Errors are printed and swallowed, and the method then returns false.
                Console.Error.WriteLine(e);
			}

			return bFlag;
		}
	}
}
