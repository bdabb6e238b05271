using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaFen
{
    public static class StringUtilities
    {
        /// <summary>
        /// Splits at \r\n, \n or \r; empty lines are kept
        /// </summary>
        public static string[] SplitInLines(this string sText)
        {
            return sText.Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
        }

        public static string RemoveFirstLines(this string sText, int iCount)
        {
            return string.Join(Environment.NewLine, sText.SplitInLines().Skip(iCount));
        }

        /// <summary>
        /// Pads the text with spaces to the given width
        /// </summary>
        public static string Fill(this string sText, int iWidth)
        {
            return sText.PadRight(iWidth);
        }

        /// <summary>
        /// The trimmed, non-empty parts between the separators that occur more than once
        /// </summary>
        public static string[] FindRepeatingSentences(string sText, string separator)
        {
            return sText.Split(new string[] { separator }, StringSplitOptions.None)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .GroupBy(s => s)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToArray();
        }

        /// <summary>
        /// Keeps the first occurrence of each phrase and drops its repeats
        /// </summary>
        public static string ReplacePhrases(string sText, string[] phrases)
        {
            string sReturn = sText;
            foreach (string phrase in phrases)
            {
                int iIndex = sReturn.IndexOf(phrase, StringComparison.Ordinal);
                if (iIndex >= 0)
                {
                    int iEnd = iIndex + phrase.Length;
                    sReturn = sReturn.Substring(0, iEnd) + sReturn.Substring(iEnd).Replace(phrase, "");
                }
            }
            return sReturn;
        }

        /// <summary>
        /// Drops empty lines, with bWhiteSpace also the lines that hold only white space
        /// </summary>
        public static string RemoveEmptyLines(string sText, bool bWhiteSpace)
        {
            return string.Join(Environment.NewLine, sText.SplitInLines().Where(s => bWhiteSpace ? s.Trim().Length > 0 : s.Length > 0));
        }
    }
}
