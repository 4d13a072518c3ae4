/*
 * Holds two static, process-wide flags: AutoAdd, which starts on and can be flipped by a command,
 * and a one-shot pending mark that MarkAutoAddPending sets.
 */
using System.Windows;
using System.Windows.Interop;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Zennevio.Workbench;

namespace App.Cabinet.Ui
{
    internal static class AutoAddState
    {
        public static void MarkAutoAddPending()
        {
            pending = true;
        }

        /// <summary>
        /// Clears the mark and returns true whenever AutoAdd is on; otherwise it returns true at
        /// most once for each call to MarkAutoAddPending.
        /// </summary>
        public static bool ConsumeAutoAddPending()
        {
            if (AutoAdd)
            {
                pending = false;
                return true;
            }
            if (!pending)
                return false;
            pending = false;
            return true;
        }

        public static bool AutoAdd
        {
            get => autoAdd;
            set => autoAdd = value;
        }

        private static bool pending;
        private static bool autoAdd = true;
    }
}
