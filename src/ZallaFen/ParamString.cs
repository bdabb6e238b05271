using System;
using System.Collections.Generic;

namespace ZallaFen
{
    /// <summary>
    /// Values in the form Key=Value|Key=Value; a value ends at the next | and may hold =
    /// </summary>
    public class ParamString
    {
        private readonly Dictionary<string, string> _dicValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ParamString(string sParams)
        {
            String = sParams;
            foreach (string sPart in (sParams ?? "").Split('|'))
            {
                int iPos = sPart.IndexOf('=');
                if (iPos > 0)
                {
                    _dicValues[sPart.Substring(0, iPos)] = sPart.Substring(iPos + 1);
                }
            }
        }

        public string String { get; private set; }

        /// <summary>
        /// The value, null for an unknown key
        /// </summary>
        public object GetValue(string sKey)
        {
            string sValue;
            return _dicValues.TryGetValue(sKey, out sValue) ? sValue : null;
        }
    }
}
