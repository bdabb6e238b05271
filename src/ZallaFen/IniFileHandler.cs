using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ZallaFen
{
    /// <summary>
    /// Settings file of key=value lines; every SetValue writes the whole file at once
    /// </summary>
    public class IniFileHandler
    {
        private string _sFileName = "";
        private readonly Dictionary<string, string> _dicValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the file and remembers its path; a missing file reads as empty
        /// </summary>
        public void Read(string sFileName)
        {
            lock (_dicValues)
            {
                _sFileName = sFileName;
                _dicValues.Clear();
                if (File.Exists(sFileName))
                {
                    foreach (string sLine in File.ReadAllLines(sFileName, Encoding.UTF8))
                    {
                        int iPos = sLine.IndexOf('=');
                        if (iPos > 0)
                        {
                            _dicValues[sLine.Substring(0, iPos).Trim()] = sLine.Substring(iPos + 1);
                        }
                    }
                }
            }
        }

        public object GetValue(string sKey, object defaultValue)
        {
            lock (_dicValues)
            {
                string sValue;
                return _dicValues.TryGetValue(sKey, out sValue) ? sValue : defaultValue;
            }
        }

        public void SetValue(string sKey, object value)
        {
            lock (_dicValues)
            {
                _dicValues[sKey] = DataHandler.CString(value);
                if (!string.IsNullOrEmpty(_sFileName))
                {
                    File.WriteAllLines(_sFileName, _dicValues.Select(x => x.Key + "=" + x.Value), Encoding.UTF8);
                }
            }
        }
    }
}
