using System;
using System.Collections.Generic;
using System.Linq;

namespace Paessler.Config
{
    /// <summary>
    /// The sensor's arguments: the items it declares, filled from words of the form
    /// -argument=value.
    /// </summary>
    public class Config
    {
        public static Config Instance { get; } = new Config();

        public List<ConfigItem> Items { get; } = new List<ConfigItem>();

        /// <summary>
        /// The value of the item whose name or argument matches, ignoring case; null when no item
        /// matches.
        /// </summary>
        public object this[string name]
        {
            get
            {
                return Items.FirstOrDefault(i => Matches(i.Name, name) || Matches(i.Argument, name))?.Value;
            }
        }

        /// <summary>
        /// Fills the items from the arguments; error is empty when all is well and otherwise
        /// names the problem.
        /// </summary>
        public void parseArguments(string[] args, out string error)
        {
            error = "";
            foreach (string arg in args)
            {
                string[] parts = arg.TrimStart('-').Split('=', 2);
                var item = Items.FirstOrDefault(i => Matches(i.Argument, parts[0]));
                if (item == null)
                {
                    error = "Unknown argument " + arg;
                    return;
                }
                error = item.Set(parts.Length > 1 ? parts[1] : null);
                if (error != "")
                {
                    return;
                }
            }
            var missing = Items.FirstOrDefault(i => i.Required && i.Value == null);
            if (missing != null)
            {
                error = "Missing required argument -" + missing.Argument + " (" + missing.Name + ")";
            }
        }

        static bool Matches(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// An argument that holds a string, null when not given.
    /// </summary>
    public class ConfigItem
    {
        public string Name { get; }
        public string Argument { get; }
        public bool Required { get; }
        public object Value { get; protected set; }

        /// <param name="hasValue">Whether the argument takes a value; every item of the sensor does.</param>
        public ConfigItem(string name, string argument, string description, bool required, bool hasValue)
        {
            Name = name;
            Argument = argument;
            Required = required;
        }

        /// <summary>
        /// Takes the text given after -argument=; returns what is wrong with it, or "".
        /// </summary>
        public virtual string Set(string text)
        {
            Value = text;
            return "";
        }
    }

    /// <summary>
    /// An argument that holds an int within Minimum..Maximum, its default when not given.
    /// </summary>
    public class ConfigItemInteger : ConfigItem
    {
        public int Minimum { get; set; } = int.MinValue;
        public int Maximum { get; set; } = int.MaxValue;

        public ConfigItemInteger(string name, string argument, string description, int defaultValue)
            : base(name, argument, description, false, true)
        {
            Value = defaultValue;
        }

        public override string Set(string text)
        {
            if (!int.TryParse(text, out int number))
            {
                return "-" + Argument + " is not a number: " + text;
            }
            if (number < Minimum || number > Maximum)
            {
                return "-" + Argument + " must lie between " + Minimum + " and " + Maximum + ": " + text;
            }
            Value = number;
            return "";
        }
    }
}
