using System;

namespace ZallaFen
{
    /// <summary>
    /// Settings of the error texts
    /// </summary>
    public class ExHandler
    {
        public enum enuMessageLevel { Low, Medium, High }

        public string BaseName { get; set; } = "";
        public string DialogTitle { get; set; } = "";
        public enuMessageLevel ErrorMessagesLevel { get; set; } = enuMessageLevel.Medium;
    }

    public static class ExHandlerFunctions
    {
        public static string ExMessage(Exception ex)
        {
            return ExMessage(ex, ExHandler.enuMessageLevel.Medium);
        }

        /// <summary>
        /// With details the type and the stack trace are added
        /// </summary>
        public static string ExMessage(Exception ex, bool bDetails)
        {
            return ExMessage(ex, bDetails ? ExHandler.enuMessageLevel.High : ExHandler.enuMessageLevel.Medium);
        }

        /// <summary>
        /// Low: the message; Medium: with the messages of the inner exceptions; High: also type and stack trace
        /// </summary>
        public static string ExMessage(Exception ex, ExHandler.enuMessageLevel level)
        {
            string sReturn = ex.Message;
            if (level != ExHandler.enuMessageLevel.Low)
            {
                for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                {
                    sReturn += Environment.NewLine + inner.Message;
                }
            }
            if (level == ExHandler.enuMessageLevel.High)
            {
                sReturn += Environment.NewLine + ex.GetType().FullName + Environment.NewLine + ex.StackTrace;
            }
            return sReturn;
        }
    }
}
