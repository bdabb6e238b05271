/*
 * Inserts one usage record per call through a parameterised INSERT, so the values are never
 * spliced into the SQL text. The connection is opened for this single command and closed by the
 * using blocks. Failures to connect or insert propagate to the caller.
 */
using System;
using System.Data.SqlClient;

namespace SDHelpers
{
    /// <summary>
    /// Usage log in an SQL Server database (table UsageLog, see UsageLog.sql); the connection
    /// string is the setting GARDADOR_USAGELOG_CONNECTION, and without it nothing is sent
    /// </summary>
    public static class AzureDB
    {
        public static void WriteLogInformation(string sAddIn, string sVersion, string sCompany, string sLicenseKey, string sComment, string sOffice)
        {
            string sConnection = Environment.GetEnvironmentVariable("GARDADOR_USAGELOG_CONNECTION");
            if (string.IsNullOrEmpty(sConnection))
            {
                return;
            }
            using (SqlConnection connection = new SqlConnection(sConnection))
            using (SqlCommand command = new SqlCommand("INSERT INTO UsageLog (AddIn, Version, Company, LicenseKey, Comment, Office, LogDate) VALUES (@AddIn, @Version, @Company, @LicenseKey, @Comment, @Office, @LogDate)", connection))
            {
                command.Parameters.AddWithValue("@AddIn", sAddIn);
                command.Parameters.AddWithValue("@Version", sVersion);
                command.Parameters.AddWithValue("@Company", sCompany);
                command.Parameters.AddWithValue("@LicenseKey", sLicenseKey);
                command.Parameters.AddWithValue("@Comment", sComment);
                command.Parameters.AddWithValue("@Office", sOffice);
                // Uses local time from DateTime.Now, not UTC.
                command.Parameters.AddWithValue("@LogDate", DateTime.Now);
                // The connection is opened only after all parameters are set, which keeps it open
                // for just the one command.
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
