using System;
using System.Text.RegularExpressions;

namespace Dalvonia
{
    /// <summary>
    /// Provides helper-methods for regular expression pattern matching.
    /// </summary>
    public static class WildcardMatch
    {
        /// <summary>
        /// Returns whether the given pattern matches the given text.
        /// </summary>
        /// <param name="pattern">The pattern to match, where "*" means any sequence of characters, and "?" means any single character.</param>
        /// <param name="text">The text to check against the pattern.</param>
        /// <param name="caseSensitive">Whether or not the matching should be case sensitive (false by default).</param>
        /// <returns><c>True</c> if the given text matches the given pattern, otherwise <c>false</c></returns>
        public static bool IsLike(string pattern, string text, bool caseSensitive = false)
        {
            pattern = MakeRegExFromWildCards(pattern);
            // The pattern is not anchored, so it can match anywhere inside text. For example, "b?"
            // matches "abc".
            return new Regex(pattern, caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase).IsMatch(text);
        }

        /// <summary>
        /// Converts a wildcard based pattern to a regular expression pattern.
        /// </summary>
        public static string MakeRegExFromWildCards(string pattern)
        {
            // Remove all regular expression syntax from the pattern.
            pattern = pattern.Replace("\\", "\\\\");
            // Backslashes are escaped before this, so the backslashes these escapes add are not
            // doubled again.
            pattern = pattern.Replace("(", "\\(");
            pattern = pattern.Replace(")", "\\)");
            pattern = pattern.Replace("$", "\\$");
            pattern = pattern.Replace("+", "\\+");
            pattern = pattern.Replace("[", "\\[");
            pattern = pattern.Replace("]", "\\]");
            pattern = pattern.Replace("|", "\\|");
            // Dots are escaped before "?" turns into ".", so the dots added below stay wildcards.
            pattern = pattern.Replace(".", "\\.");
            
            // Convert all regular expression wildcards to the regular expression representation.
            pattern = pattern.Replace("?", ".");
            // Laziness does not change the result here, because IsMatch only asks whether any
            // match exists.
            pattern = pattern.Replace("*", ".*?");
            // A space in the pattern matches any whitespace, including a tab.
            return pattern.Replace(" ", "\\s");
        }
    }
}
