/*
 * Orders paths so that deeper ones, with more directory separators, sort first. Paths of equal
 * depth fall back to a case-insensitive string comparison.
 */
using System.Collections.Generic;

namespace Dalvonia
{
    internal class DepthComparer : IComparer<string>
    {
        public int Compare(string X, string Y)
        {
            int nDepthX = SlashCounter(X);
            int nDepthY = SlashCounter(Y);

            if (nDepthX > nDepthY)
                return -1; // put it to the top of the list

            if (nDepthY > nDepthX)
                return 1;

            return string.Compare(X, Y, true);
        }

        public static int SlashCounter(string stPath)
        {
            int n = 0;
            // The last character is not examined, so a trailing separator adds no depth: "a/b/"
            // counts 1.
            for (int i = 0; i < stPath.Length - 1; i++)
            {
                if (stPath[i] == System.IO.Path.DirectorySeparatorChar || stPath[i] == System.IO.Path.AltDirectorySeparatorChar)
                    n++;
            }
            return n;
        }
    }
}
