/*
 * Writes text lines to the standard output handle through a UTF-8 writer without a byte-order
 * mark, flushing after each write. When the handle can't be opened or a write throws, the line is
 * silently dropped.
 */
using System;
using System.IO;
using System.Text;

namespace HomesteadUpdater
{
    /// <summary>Writes lines to the console even though the program is GUI-subsystem and
    /// has no console of its own. The installer never opens one, which is how it avoids
    /// a flash of a black window at start.</summary>
    internal static class Out
    {
        static StreamWriter writer;

        static void Init()
        {
            // An existing writer is reused. A failed open leaves it null, and the open is tried
            // again on the next Line.
            if (writer != null) return;
            try
            {
                Stream stream = Console.OpenStandardOutput();
                writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.AutoFlush = true;
            }
            catch (Exception) { writer = null; }
        }

        public static void Line(string text)
        {
            Init();
            if (writer == null) return;
            try { writer.Write(text + "\r\n"); }
            catch (Exception) { }
        }
    }
}
