/*
 * Part of the filtering server stand-in: one line of its rules file, "<match> <action> [argument]",
 * where the action is reject, disconnect, tag TEXT or redirect ADDRESS.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace FilteringServer
{
    internal sealed class Rule
    {
        public string Match { get; private set; }

        public string Action { get; private set; }

        public string Argument { get; private set; }

        public static List<Rule> Load(string path)
        {
            List<Rule> rules = new List<Rule>();
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] parts = lines[i].Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }

                Rule rule = new Rule { Match = parts[0], Action = parts.Length > 1 ? parts[1].ToLowerInvariant() : string.Empty };
                rule.Argument = parts.Length > 2 ? parts[2].Trim() : string.Empty;
                bool needsArgument = rule.Action == "tag" || rule.Action == "redirect";
                bool known = needsArgument || rule.Action == "reject" || rule.Action == "disconnect";
                if (!known || needsArgument != (rule.Argument.Length > 0))
                {
                    throw new FormatException(string.Format(CultureInfo.InvariantCulture, "{0}, line {1}: expected \"<match> reject|disconnect\" or \"<match> tag|redirect <argument>\".", path, i + 1));
                }
                rules.Add(rule);
            }
            return rules;
        }
    }
}
