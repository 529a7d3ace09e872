/*
 * Makes the main window of the host process, Revit, the owner of a WPF window, so the dialog stays
 * above Revit and is minimized along with it.
 */
using System.Windows;
using System.Windows.Interop;
using System.Diagnostics;

namespace Valbevel.RalraVia.Utils
{
    public static class WindowExtension
    {
        /// <summary>
        /// Для установки в качестве родительского ревита 
        /// </summary>
        public static void SetOwner(this Window window)
        {
            var currProcess = Process.GetCurrentProcess();

            if (currProcess == null) return;

            var hWnd = currProcess.MainWindowHandle;

            // Setting Owner on the helper applies to the window itself, so the helper object does
            // not need to be kept.
            new WindowInteropHelper(window) {Owner = hWnd};
        }
    }
}
