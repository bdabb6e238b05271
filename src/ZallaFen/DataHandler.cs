using System;
using System.Globalization;

namespace ZallaFen
{
    /// <summary>
    /// Converts the loosely typed values of ini files, registry and controls
    /// </summary>
    public static class DataHandler
    {
        public static string CString(this object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return "";
            }
            return value.ToString();
        }

        /// <summary>
        /// A number or numeric text; anything else gives 0
        /// </summary>
        public static int CInt(object value)
        {
            int iReturn = 0;
            try
            {
                iReturn = Convert.ToInt32(value is string ? double.Parse((string)value, CultureInfo.CurrentCulture) : value);
            }
            catch (Exception) { }
            return iReturn;
        }

        /// <summary>
        /// True for true, "True" in any case, "1" and "-1"; anything else gives false
        /// </summary>
        public static bool CBoolean(object value)
        {
            if (value is bool)
            {
                return (bool)value;
            }
            string sValue = CString(value).Trim();
            return sValue.Equals("True", StringComparison.OrdinalIgnoreCase) || sValue == "1" || sValue == "-1";
        }

        /// <summary>
        /// A date or text in the current culture's format; text that is no date throws
        /// </summary>
        public static DateTime CDate(object value)
        {
            if (value is DateTime)
            {
                return (DateTime)value;
            }
            return DateTime.Parse(CString(value), CultureInfo.CurrentCulture);
        }
    }
}
