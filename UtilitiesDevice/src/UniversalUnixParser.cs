/*
 * Turns whitespace-separated command output into a dictionary by scanning for standalone "="
 * tokens. For each one, the token before it is the key. The value is the next token, null for "[
 * ]", a nested string dictionary when the bracketed tokens are key=value pairs, or a string list
 * when they contain a dot. A bracket span runs from the token after "[" to the first "]" found
 * later, with commas removed from each token. Values are typed as object, so callers must check
 * which kind they received.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Utilities.Device
{
    /// <summary>
    /// Universal Unix output parser that converts the console output into a dictionary with Settings:Value format.
    /// </summary>
    internal static class UniversalUnixParser
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(UniversalUnixParser));

        /// <summary>
        /// Helper function for parsing output content from Universal Unix commands into readable settings with values
        /// </summary>
        /// <param name="inputString">String raw input format</param>
        /// <returns>Dictionary with Settings Name and Values</returns>
        public static Dictionary<string, object> ParseProcessContent(string inputString)
        {
            // Tokens are split on any run of whitespace. Leading whitespace produces an empty
            // first token.
            string[] contentArray = Regex.Split(inputString, @"\s+");
            Dictionary<string, object> settingsDictionary = new Dictionary<string, object>();
            // Only tokens that are exactly "=" count, so "a=b" written without spaces is never a
            // top-level key.
            List<int> signLocations = FindSpecificElementLocations(contentArray, "=");
            // All "]" positions, shared by every bracketed setting.
            List<int> closingBracketLocations = FindSpecificElementLocations(contentArray, "]");
            foreach (int specificLine in signLocations)
            {
                // Each "=" must have a token before and after it, or indexing goes out of range.
                // Example: "Method = dhcp" gives Method → "dhcp".
                if (!contentArray[specificLine + 1].Equals("["))
                {
                    // Dictionary.Add throws ArgumentException if the same key appears twice.
                    settingsDictionary.Add(contentArray[specificLine - 1], contentArray[specificLine + 1]);
                    continue;
                }
                else if (contentArray[specificLine + 2].Equals("]"))
                {
                    // "Key = [ ]" is stored as a null value.
                    settingsDictionary.Add(contentArray[specificLine - 1], null);
                    continue;
                }
                else if (contentArray[specificLine + 2].Contains("="))
                {
                    List<int> nestedBracketsLimits = FindLinesBetweenBrackets(specificLine, closingBracketLocations);
                    // An end index of 0 means no "]" follows the start, and the setting is
                    // skipped.
                    if (nestedBracketsLimits[1] != 0)
                    {
                        // Example tokens [IPv4, =, [, Method=dhcp,, Mode=x, ]]: here "=" is at 1,
                        // the span covers indexes 3 and 4, and the result is {Method: dhcp, Mode:
                        // x}.
                        Dictionary<string, string> nestedContent = NestedEqualityParser(contentArray, nestedBracketsLimits);
                        settingsDictionary.Add(contentArray[specificLine - 1], nestedContent);
                    }
                    else
                    {
                        Log.Error("UniversalUnixParser could not find the matching bracket for the setting located at " + (specificLine - 1) + "within the document to be parsed.");
                    }

                    continue;
                }
                else if (contentArray[specificLine + 2].Contains(".") || contentArray[specificLine + 2].Contains(".com"))
                {
                    List<int> nestedBracketsLimits = FindLinesBetweenBrackets(specificLine, closingBracketLocations);
                    if (nestedBracketsLimits[1] != 0)
                    {
                        // Example: "Servers = [ a.b, c.d ]" gives the list ["a.b", "c.d"].
                        List<string> nestedContent = NestedListParser(contentArray, nestedBracketsLimits);
                        settingsDictionary.Add(contentArray[specificLine - 1], nestedContent);
                    }
                    else
                    {
                        Log.Error("UniversalUnixParser could not find the matching bracket for the setting located at " + (specificLine - 1) + "within the document to be parsed.");
                    }

                    continue;
                }
                else if (contentArray[specificLine + 1].Equals(string.Empty) || contentArray[specificLine - 1].Equals(string.Empty))
                {
                    Log.Error("UniversalUnixParser detected a faulty input at line " + specificLine + "within the document to be parsed.");
                }
            }

            // A bracketed value whose first token has neither "=" nor "." is never added.
            return settingsDictionary;
        }

        private static Dictionary<string, string> NestedEqualityParser(string[] inputContent, List<int> nestedContentLines)
        {
            Dictionary<string, string> nestedDict = new Dictionary<string, string>();
            // The span runs from the start index inclusive to the closing bracket exclusive.
            for (int i = nestedContentLines[0]; i < nestedContentLines[1]; i++)
            {
                // Commas are removed anywhere in the token, so "k=b,c" gives the value "bc".
                string nestedLine = inputContent[i].Replace(",", string.Empty);
                // The split happens at the first "=", so "k=v=w" gives key "k" and value "v=w".
                // Every token in the span must contain "=", or Substring throws.
                int signIndex = nestedLine.IndexOf("=");
                string nestedSetting = nestedLine.Substring(0, signIndex);
                string nestedValue = nestedLine.Substring(signIndex + 1, nestedLine.Length - signIndex - 1);
                nestedDict.Add(nestedSetting, nestedValue);
            }

            return nestedDict;
        }

        private static List<string> NestedListParser(string[] inputContent, List<int> nestedContentLines)
        {
            List<string> nestedList = new List<string>();
            for (int i = nestedContentLines[0]; i < nestedContentLines[1]; i++)
            {
                nestedList.Add(inputContent[i].Replace(",", string.Empty));
            }

            return nestedList;
        }

        private static List<int> FindSpecificElementLocations(string[] inputContent, string element)
        {
            List<int> elementLocations = new List<int>();
            int currentLine = 0;
            foreach (string line in inputContent)
            {
                // Matching is exact, with no trimming.
                if (line.Equals(element))
                {
                    elementLocations.Add(currentLine);
                }

                currentLine++;
            }

            return elementLocations;
        }

        private static List<int> FindLinesBetweenBrackets(int signLocation, List<int> bracketLocations)
        {
            List<int> nestedBracketLocations = new List<int>();
            // Adding 2 skips the "=" and the "[" tokens.
            int startNestedLines = signLocation + 2;
            nestedBracketLocations.Add(startNestedLines);
            int endNestedLines = 0;
            foreach (int closingBracket in bracketLocations)
            {
                // The first "]" after the start is taken, so brackets nested inside a value are
                // not balanced.
                if (closingBracket > startNestedLines)
                {
                    endNestedLines = closingBracket;
                    break;
                }
            }

            // 0 marks "not found". It cannot be confused with a real match, which always lies past
            // the start.
            nestedBracketLocations.Add(endNestedLines);

            return nestedBracketLocations;
        }
    }
}
