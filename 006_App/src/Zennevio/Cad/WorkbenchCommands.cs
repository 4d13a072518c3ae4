/*
 * Registers three AutoCAD commands that show or hide the workbench palettes, open the command
 * alias settings window, and flip the shared AutoAdd flag.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using App.Cabinet.Ui;
using Localization;
using Zennevio.Core;
using Zennevio.Geometry2;
using Zennevio.Workbench;
using System.Windows;
using System.Windows.Interop;

namespace Zennevio.Cad
{
    public sealed class WorkbenchCommands
    {
        [CommandMethod("SJ2_WORKBENCH")]
        public void ToggleWorkbench()
        {
            WorkbenchHost.TogglePalettes();
        }

        [CommandMethod("SJ2_COMMANDS")]
        public void CommandSettings()
        {
            var w = new CommandSettingsWindow(WorkbenchHost.Aliases, WorkbenchHost.AutoCad);
            // The handler is attached before the modal window opens, so each save is applied
            // through WorkbenchHost.
            w.Saved += (settings) => WorkbenchHost.ApplyAliasSettings(settings, true);
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(w);
        }

        [CommandMethod("SJ2_AUTOADD")]
        public void ToggleAutoAdd()
        {
            // The flag is static and shared by the whole process; the message shown matches its
            // new value, and an idle refresh is then requested.
            AutoAddState.AutoAdd = !AutoAddState.AutoAdd;
            WorkbenchHost.ShowMessage(AutoAddState.AutoAdd ? StringTable.doa() : StringTable.dnz());
            WorkbenchHost.RequestIdleRefresh();
        }
    }
}
