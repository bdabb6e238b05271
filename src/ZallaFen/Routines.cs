/*
 * Appends the directory separator to a path unless it already ends with one or bAddSlash is false;
 * a null path counts as empty, so it gives just the separator.
 */
using System.IO;

namespace ZallaFen
{
    public class Routines
    {
        /// <summary>
        /// Ends the path with the directory separator
        /// </summary>
        public static string AddSlashToPath(string sPath, bool bAddSlash = true)
        {
            string sReturn = sPath ?? "";
            if (bAddSlash && !sReturn.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                sReturn += Path.DirectorySeparatorChar;
            }
            return sReturn;
        }
    }
}
