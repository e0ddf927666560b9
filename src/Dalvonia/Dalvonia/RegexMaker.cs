/*
 * Turns a semicolon-separated wildcard list into one case-insensitive regular expression and
 * checks that the result compiles. MakeRegEx passes the input to ConvertWildCardsToRegEx, which
 * trims trailing separators and builds one end-anchored alternative per token. MakeRegEx then
 * returns the joined pattern only if IsValidRegEx accepts it.
 */
using System;
using System.Text.RegularExpressions;

namespace Dalvonia
{
    public class RegexMaker
    {
        #region " regex comparer "

        /// <summary>
        /// A pattern is tested by matching it against an empty string, so any exception thrown
        /// while building it (for example an unbalanced parenthesis) yields false. Null and empty
        /// patterns are also false.
        /// </summary>
        public static bool IsValidRegEx(string pattern)
        {

            if (String.IsNullOrEmpty(pattern))
                return false;
            try
            {
                Regex.IsMatch("", pattern);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// On any failure, including input whose tokens are all blank such as ";;", RegexResult is
        /// set to empty and false is returned.
        /// </summary>
        public static bool MakeRegEx(string inputPattern, out string RegexResult)
        {
            if (string.IsNullOrEmpty(inputPattern))
            {
                RegexResult = string.Empty;
                return false;
            }
            string x = ConvertWildCardsToRegEx(inputPattern);
            if (IsValidRegEx(x))
            {
                RegexResult = x;
                return true;
            }

            RegexResult = string.Empty;
            return false;
        }

        public static string ConvertWildCardsToRegEx(string wildcards)
        {
            string stR = string.Empty;

            wildcards = TrimTrailingSemiColon(wildcards);

            string stATemp = wildcards.ToLower();
            string[] stAToken = stATemp.Split(';');

            foreach (string stPat in stAToken)
            {
                //process wildcard( support one extension )
                string sPattern = stPat.Trim();
                if (sPattern.Length == 0)
                    continue;
                if (sPattern == "*.*")
                    sPattern = "*";
                // Example: "*.TXT; a?c" is lowercased and split. "*.txt" becomes .*\.txt$, and
                // "a?c" becomes a.c$, which is then prefixed to .*a.c$. The result is
                // (?i:.*\.txt$)|(?i:.*a.c$), so each token matches any text that ends with it.
                string x = Regex.Escape(sPattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                // x always has at least two characters here, since the token is non-empty and $
                // was appended.
                string y = x.Substring(0, 2);
                if (y != ".*") // insert it only if it do not begin with *
                    x = ".*" + x;

                // so kind of "append"
                if (stR.Length > 0)
                    stR += "|";
                stR += "(?i:" + x + ")";
            }

            return stR;
        }

        // removet trailing ";" since it would cause the regex to fail
        private static string TrimTrailingSemiColon(string value)
        {
            // Example: "*.txt; ;" loses its last three characters and becomes "*.txt".
            int nCount = 0;
            for (int i = value.Length - 1; i >= 0; i--)
            {
                char ChToken = value[i];
                if (ChToken != ';' && ChToken != ' ')
                {
                    break;
                }
                nCount++;
            }
            if (nCount > 0)
            {
                return value.Substring(0, value.Length - nCount);
            }
            return value;
        }
        #endregion
    }
}
