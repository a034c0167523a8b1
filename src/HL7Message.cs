using System.Collections.Generic;
using System.Linq;

namespace HL7Sensor
{
    /// <summary>
    /// Holds a pipe-delimited message as segments keyed by their first field, so each segment name
    /// may appear only once per message.
    /// </summary>
    class HL7Message
    {
        /// <summary>
        /// This class is used to represent structures the message
        /// body allows establish general rules of parsing messages
        /// and getting the general information of messages such as
        /// date información just message id and such in future it
        /// can be used to create entire messages from content
        /// </summary>

        public  Dictionary<string, string> Header;
        /// <summary>
        /// Each list keeps the segment name at index 0, so field N of a segment sits at index N.
        /// </summary>
        public  Dictionary<string, List<string>> body;

        public string SendingApplication
        {
            // MSH-1 is the field separator itself and is not a list entry, so MSH-3 sits at index
            // 2 here; every header index below is one less than the field number.
            get { return this.body["MSH"][2]; }
            set { this.body["MSH"][2] = value; }
        }
        public string SendingFacility
        {
            get { return this.body["MSH"][3]; }
            set { this.body["MSH"][3] = value; }
        }
        public string ReceivingApplication
        {
            get { return this.body["MSH"][4]; }
            set { this.body["MSH"][4] = value; }
        }
        public string ReceivingFacility
        {
            get { return this.body["MSH"][5]; }
            set { this.body["MSH"][5] = value; }
        }
        public string DateTimeofMessage
        {
            get { return this.body["MSH"][6]; }
            set { this.body["MSH"][6] = value; }
        }
        public string MessageControlID
        {
            // Index 9 is MSH-10, the control ID that the acknowledgement is matched against.
            get { return this.body["MSH"][9]; }
            set { this.body["MSH"][9] = value; }
        }

        /// <summary>
        /// Create a new HL7 object from a message that gets parsed.
        /// </summary>
        /// <param name="message">The message that needs to be parsed</param>
        public HL7Message(string message)
        {
            this.Header = new Dictionary<string, string>();
            this.body = new Dictionary<string, List<string>>();
            this.ParseMessage(message);
        }

        /// <summary>
        /// Parsing the message that has its lines seperated by Environment.NewLine
        /// creates a Hashtable that holds the full messages segments. With the
        /// HL7 Segment header field acting as the key and the list of fields
        /// contained in the message.
        /// </summary>
        /// <param name="message">The message that needs to be parsed</param>
        void ParseMessage(string message)
        {
            // Splitting on all three line endings accepts files saved with any convention; blank
            // lines are dropped so they never become empty keys.
            List<string> lines = message.Split(new[] { "\n", "\r\n", "\r" },
                System.StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (string line in lines)
            {
                List<string> segment = line.Split('|').ToList();
                // A second segment with the same name throws on Add, so messages with repeated
                // segments cannot be parsed here.
                this.body.Add(segment.First(), segment);
            }
        }
        public override string ToString()
        {
            List<string> output = new List<string>();

            foreach (KeyValuePair<string, List<string>> kv in this.body)
            {
                output.Add(string.Join("|", kv.Value.ToArray()));
            }

            // Segments are rejoined with CR LF in dictionary enumeration order, which follows
            // insertion order only while nothing is removed.
            return string.Join("\r\n", output.ToArray());

        }

    }
}
