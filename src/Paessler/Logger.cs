/*
 * Writes timestamped, level-tagged lines to one file, and does nothing when built disabled. Debug
 * and both Error overloads all go through one private writer, so the enabled check lives in one
 * place.
 */
using System;
using System.IO;

namespace Paessler.Logging
{
    /// <summary>
    /// The sensor's debug log: while enabled, each call appends a timestamped line to the file.
    /// </summary>
    public class Logger
    {
        readonly string _path;
        readonly bool _enabled;

        public Logger(string path, bool enabled)
        {
            _path = path;
            _enabled = enabled;
        }

        public void Debug(string message)
        {
            Write("DEBUG", message, null);
        }

        public void Error(string message)
        {
            Write("ERROR", message, null);
        }

        public void Error(string message, Exception e)
        {
            Write("ERROR", message, e);
        }

        void Write(string level, string message, Exception e)
        {
            if (!_enabled)
            {
                return;
            }
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message;
            // Each call opens, appends to and closes the file, so nothing is buffered. An
            // exception's text follows the message after a space, on the same line.
            File.AppendAllText(_path, line + (e == null ? "" : " " + e) + Environment.NewLine);
        }
    }
}
