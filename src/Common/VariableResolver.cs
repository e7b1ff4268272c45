/*
 * Replaces $(Name) placeholders in a string with values from a dictionary; ProjectReference paths
 * use it to expand variables such as SolutionDir. A name must start with a letter and have at
 * least two characters. IsMatch only tests for a placeholder, while Replace substitutes each one
 * in turn.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace NuspecSync.Common
{
    public class VariableResolver
    {
        /// <summary>
        /// Group 1 captures the bare name; $(a) has only one character and is left as it is.
        /// </summary>
        protected readonly Regex TemplateRx = new Regex(@"\$\(([a-zA-Z]{1}[a-zA-Z0-9]+)\)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Singleline);

        public class InvalidVariableName : Exception { }

        public class UnknownVariableException : Exception
        {
            public string Template { get; set; }
            public string Variable { get; set; }
        }

        public virtual bool IsMatch(string template)
        {
            return TemplateRx.IsMatch(template);
        }

        /// <summary>
        /// With a null or empty dictionary every placeholder becomes an empty string; otherwise a
        /// name missing from it throws UnknownVariableException. E.g. "$(SolutionDir)src/A.csproj"
        /// with SolutionDir "/repo/" gives "/repo/src/A.csproj".
        /// </summary>
        public virtual string Replace(string template, Dictionary<string, string> variables)
        {
            MatchCollection matches = TemplateRx.Matches(template);
            string variableName = null;
            string variableValue = null;

            if (matches.Count == 0)
                return template;

            foreach (Match m in matches)
            {
                if (m.Groups.Count == 0)
                {
                    throw new InvalidVariableName();
                }

                variableName = m.Groups[1].Value ?? throw new InvalidVariableName();

                if (variables?.Count > 0 && !variables.TryGetValue(variableName, out variableValue))
                {
                    throw new UnknownVariableException
                    {
                        Template = template,
                        Variable = variableName
                    };
                }

                // String.Replace swaps every occurrence, so a name used twice is fully replaced on
                // its first match.
                template = template.Replace(m.Value, variableValue ?? string.Empty);
            }

            return template;
        }
    }
}
