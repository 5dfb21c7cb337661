/*
 * Every write goes through Emit, which holds one lock while writing to standard error (when
 * WriteToConsole is set) and to the log file, so text from different threads doesn't interleave.
 * Setting LogFileName takes the same lock, closes any open file and opens the new one; null stops
 * file logging.
 */
using System;
using System.IO;

namespace Common.Utils
{
    /// <summary>
    /// The library's log: standard error (standard output may carry a program's results), and a copy in
    /// LogFileName when it is set. Safe to call from several threads.
    /// </summary>
    public static class Logger
    {
        static readonly object s_lock = new object();
        static StreamWriter s_file;
        static string s_fileName;

        static Logger()
        {
            // Console output is on until a caller turns it off.
            WriteToConsole = true;
        }

        public static bool WriteToConsole { get; set; }

        public static string LogFileName
        {
            get { return s_fileName; }
            set
            {
                lock (s_lock)
                {
                    if (s_file != null)
                        s_file.Dispose();
                    s_fileName = value;
                    // Opens the file to append, with AutoFlush so each Emit reaches the file at
                    // once.
                    s_file = value == null ? null : new StreamWriter(value, true) { AutoFlush = true };
                }
            }
        }

        public static void Write(string format, params object[] args)
        {
            // With no args the text is written as is, so braces in a plain message never reach
            // string.Format and can't make it throw.
            Emit(args.Length == 0 ? format : string.Format(format, args));
        }

        public static void WriteLine()
        {
            Emit(Environment.NewLine);
        }

        public static void WriteLine(string format, params object[] args)
        {
            Emit((args.Length == 0 ? format : string.Format(format, args)) + Environment.NewLine);
        }

        public static void Flush()
        {
            lock (s_lock)
            {
                Console.Error.Flush();
                if (s_file != null)
                    s_file.Flush();
            }
        }

        static void Emit(string text)
        {
            lock (s_lock)
            {
                if (WriteToConsole)
                    Console.Error.Write(text);
                if (s_file != null)
                    s_file.Write(text);
            }
        }
    }
}
