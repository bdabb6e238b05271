/*
 * Switches the calling thread's DPI awareness context for the lifetime of an object and restores
 * the earlier one on disposal. The constructor makes the Win32 call, which returns the prior
 * context. That value is mapped to a named context or kept as is, and Dispose passes it back, so
 * the object belongs in a using block on the same thread.
 */
using System;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace ZallaFen
{
    public class DPIContextBlock: IDisposable
    {

        [DllImport("user32.dll")]
        internal static extern int SetThreadDpiAwarenessContext(IntPtr dpiContext);

        /// <summary>
        /// Context that Dispose restores, derived in the constructor from resetContextValue.
        /// </summary>
        DPIAwareness.DPI_AWARENESS_CONTEXT resetContext;
        int resetContextValue;
        bool disposed = false;

        public DPIContextBlock(DPIAwareness.DPI_AWARENESS_CONTEXT contextSwitchTo)
        {
            // The call switches the thread at once and returns its previous context.
            resetContextValue = SetThreadDpiAwarenessContext((IntPtr)contextSwitchTo);
            switch (resetContextValue)
            {
                // Zero means the switch failed, so Dispose later passes the invalid context.
                case 0: { resetContext = DPIAwareness.DPI_AWARENESS_CONTEXT_INVALID; break; }
                // Small negative values match the predefined context constants, e.g. -3 maps to
                // per-monitor awareness.
                case -1: { resetContext = DPIAwareness.DPI_AWARENESS_CONTEXT_UNAWARE; break; }
                case -2: { resetContext = DPIAwareness.DPI_AWARENESS_CONTEXT_SYSTEM_AWARE; break; }
                case -3: { resetContext = DPIAwareness.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE; break; }
                case -4: { resetContext = DPIAwareness.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2; break; }
                case -5: { resetContext = DPIAwareness.DPI_AWARENESS_CONTEXT_UNAWARE_GDISCALED; break; }
                // Windows mostly returns an opaque handle of the previous context: it is passed back as it is.
                default: { resetContext = (DPIAwareness.DPI_AWARENESS_CONTEXT)resetContextValue; break; }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the first Dispose(true) restores the context; later calls do nothing.
            if (!this.disposed)
            {
                if (disposing)
                {
                    SetThreadDpiAwarenessContext((IntPtr)resetContext);
                }
            }
            this.disposed = true;
        }

    }

}
