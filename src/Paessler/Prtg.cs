/*
 * Builds the XML result that the sensor prints to standard output: a prtg element holding channel
 * results and a text, or an error flag and a text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Paessler.Xml
{
    /// <summary>
    /// The result the monitoring host reads from standard output: channel values and a text, or
    /// an error with its text.
    /// </summary>
    public class Prtg
    {
        readonly bool _error;
        /// <summary>
        /// Keyed by channel number, so results print in ascending channel order; adding the same
        /// channel twice keeps only the last value.
        /// </summary>
        readonly SortedDictionary<int, long> _results = new SortedDictionary<int, long>();

        public string Text { get; set; }

        public Prtg(string text) : this(text, false)
        {
        }

        public Prtg(string text, bool error)
        {
            Text = text;
            _error = error;
        }

        public void AddResult(int channel, long value)
        {
            _results[channel] = value;
        }

        public void Print()
        {
            var prtg = new XElement("prtg");
            // An error result carries only the error flag and the text; any values added with
            // AddResult are left out.
            if (_error)
            {
                prtg.Add(new XElement("error", 1));
            }
            else
            {
                prtg.Add(_results.Select(r => new XElement("result", new XElement("channel", r.Key), new XElement("value", r.Value))));
            }
            prtg.Add(new XElement("text", Text));
            Console.WriteLine(prtg);
        }
    }
}
