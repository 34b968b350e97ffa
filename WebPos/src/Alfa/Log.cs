// Log: the program's log file (<data>/logs/yyyy-MM-dd.log), thread-safe and never throwing.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Alfa
{
    public static class Log
    {
        /// <summary>
        /// Guards _dir and serialises every write, so concurrent lines never interleave inside a
        /// log file.
        /// </summary>
        static readonly object _l = new object();
        static string _dir;

        public static void Init(string dir)
        {
            // If the directory cannot be created, _dir stays null and Write only echoes to the
            // console.
            try { Directory.CreateDirectory(dir); lock (_l) _dir = dir; } catch { }
        }

        public static void Write(string message)
        {
            try
            {
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + message;
                lock (_l)
                {
                    // The file name uses the date at write time, so each day gets a new file; file
                    // errors are swallowed.
                    if (_dir != null)
                        try { File.AppendAllText(Path.Combine(_dir, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log"), line + Environment.NewLine, Encoding.UTF8); } catch { }
                    // Echo to the console when there is no log directory, when running
                    // interactively, or when stdout is not redirected.
                    if (_dir == null || Environment.UserInteractive || !Console.IsOutputRedirected) Console.WriteLine(line);
                }
            }
            catch { }
        }
    }
}
