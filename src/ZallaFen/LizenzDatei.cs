using System.IO;

namespace ZallaFen
{
    /// <summary>
    /// Reads the lines of the licence file
    /// </summary>
    public class LizenzDatei
    {
        /// <summary>
        /// The 1-based line, "" past the end
        /// </summary>
        public string ReadLine(string sFileName, int iLine)
        {
            string[] lines = File.ReadAllLines(sFileName);
            return iLine >= 1 && iLine <= lines.Length ? lines[iLine - 1] : "";
        }
    }
}
