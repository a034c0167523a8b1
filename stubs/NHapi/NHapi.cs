// Stands in for the nHapi library, which this machine's NuGet does not serve: only the members
// that the sensor calls, written from those calls.
using System;
using System.Collections.Generic;
using System.Linq;
using NHapi.Base.Model;
using NHapi.Base.Util;

namespace NHapi.Base.Model
{
    public interface IMessage
    {
        /// <summary>The HL7 version, MSH-12.</summary>
        string Version { get; }
    }

    /// <summary>
    /// A message as its segments, each split into fields with the segment name at index 0.
    /// </summary>
    class PipeMessage : IMessage
    {
        internal readonly char Separator;
        internal readonly List<string[]> Segments;

        internal PipeMessage(char separator, List<string[]> segments)
        {
            Separator = separator;
            Segments = segments;
        }

        public string Version
        {
            get { return new Terser(this).Get("/MSH-12"); }
        }
    }
}

namespace NHapi.Base.Parser
{
    public class PipeParser
    {
        public IMessage Parse(string message)
        {
            if (message == null || message.Length < 4 || !message.StartsWith("MSH"))
            {
                throw new ArgumentException("The message does not start with an MSH segment");
            }
            char separator = message[3];
            var segments = message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(segment => segment.Split(separator)).ToList();
            var parsed = new PipeMessage(separator, segments);
            if (parsed.Version == null)
            {
                throw new ArgumentException("The MSH segment names no version (MSH-12)");
            }
            return parsed;
        }

        public string Encode(IMessage message)
        {
            var parsed = (PipeMessage)message;
            return string.Join("\r", parsed.Segments.Select(segment => string.Join(parsed.Separator, segment)));
        }

        /// <summary>MSA-2 of the message text, null where it has none.</summary>
        public string GetAckID(string message)
        {
            return new Terser(Parse(message)).Get("/MSA-2");
        }
    }
}

namespace NHapi.Base.Util
{
    public class Terser
    {
        readonly PipeMessage _message;

        public Terser(IMessage message)
        {
            _message = (PipeMessage)message;
        }

        /// <summary>
        /// "/SEG-N": the first component of field N of the first SEG segment, null where the
        /// segment or field is missing or empty. MSH-1 is the field separator itself.
        /// </summary>
        public string Get(string path)
        {
            string[] spec = path.TrimStart('/').Split('-');
            int field = int.Parse(spec[1]);
            bool header = spec[0] == "MSH";
            if (header && field == 1)
            {
                return _message.Separator.ToString();
            }
            string[] segment = _message.Segments.FirstOrDefault(s => s[0] == spec[0]);
            int index = header ? field - 1 : field;
            if (segment == null || index >= segment.Length || segment[index] == "")
            {
                return null;
            }
            string encoding = _message.Segments[0].Length > 1 && _message.Segments[0][1].Length >= 4 ? _message.Segments[0][1] : "^~\\&";
            if (header && field == 2)
            {
                return encoding;
            }
            string value = segment[index].Split(encoding[1])[0].Split(encoding[0])[0].Split(encoding[3])[0];
            return value == "" ? null : value;
        }
    }
}
