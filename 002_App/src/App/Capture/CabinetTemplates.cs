/*
 * Lets the user edit and commit a cabinet template. A name and category dialog comes first, then a
 * parameter window whose callback checks each candidate spec by building a probe cabinet and
 * running a bend test. The last accepted spec becomes the template's prototype, and the version
 * goes up unless it is kept. The template is then saved to the system store, and published through
 * the license client when the user is an admin, or saved to the regular store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Zennevio.Cad;
using Zennevio.Core;
using Zennevio.License;
using Zennevio.Workbench;
using Zennevio.Workbench.Params;

using Keys = App.Strings.StringTable;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace App.Capture
{
    internal static class CabinetTemplates
    {
        public static CommitResult CommitTemplate(CabinetTemplate template, bool keepVersion, bool forceSystem = false)
        {
            if (!Identity(template)) return new CommitResult(false, Keys.StringAt65());
            // The prototype is cloned so the window's edits don't touch the template until commit.
            // parent then tracks the last spec the callback accepted.
            CabinetSpec parent = template.Prototype.Clone();
            CabinetParamsWindow win = CabinetParamsFactory.CreateAttachedCabinetParamsWindow(template.Name,
                string.Format(Keys.StringAt66(), template.Category, template.Version), parent, s =>
            {
                // A cloned template carries the candidate spec, so the factory and bend test see
                // it without changing the real template. A factory failure rejects the spec with
                // the reason appended.
                var probe = template.Clone(); probe.Prototype = s;
                if (CabinetFactory.Create(probe, null, null, null, 0d, 0d, out string why) == null)
                    return (false, Keys.StringAt1565() + why, (CabinetSpec)null);
                // Bend test failures don't reject the spec. It is still accepted, and the message
                // gives the failure count and the first failure instead of the case count.
                var r = TemplateBendTest.Run(probe);
                parent = s;
                return (true, r.Ok ? string.Format(Keys.StringAt1567(), r.Cases)
                    : string.Format(Keys.StringAt1566(), r.Failures.Count, r.Failures.FirstOrDefault()), s);
            }, true, null);
            // Closing the window without confirming still commits if a spec was applied.
            if (!AcApp.ShowModalWindow(win).GetValueOrDefault() && !win.Applied) return new CommitResult(false, Keys.StringAt67());
            template.Prototype = parent;
            if (!keepVersion) template.Version++;
            string err;
            if (forceSystem)
            {
                if (!TemplateStore.SaveSystem(template, out err)) return new CommitResult(false, err);
                LicenseClient lc = LicenseHost.Client;
                if (lc != null && lc.IsAdmin)
                {
                    var pub = lc.PublishSystemTemplateAsync(template.Id, template.Version,
                        TemplateStore.Export(template)).GetAwaiter().GetResult();
                    // Once the system save has succeeded, a failed publish still returns success,
                    // with the server message appended.
                    return pub.Ok
                        ? new CommitResult(true, string.Format(Keys.StringAt69(), template.Name, template.Version))
                        : new CommitResult(true, Keys.StringAt68() + pub.Message);
                }
                return new CommitResult(true, string.Format(Keys.StringAt70(), template.Name, template.Version));
            }
            if (!TemplateStore.Save(template, out err)) return new CommitResult(false, err);
            return new CommitResult(true, string.Format(Keys.StringAt71(), template.Name, template.Version));
        }

        // ───────────────────────── 신원 (이름·분류)
        static bool Identity(CabinetTemplate t)
        {
            var s = new QuickSettingsWindow(Keys.StringAt79(), Keys.StringAt80(), new[]
            {
                new QuickSection { Title = Keys.StringAt72(), Fields = new List<QuickField>
                {
                    new QuickField { Key = Keys.StringAt73(), Label = Keys.StringAt74(), Kind = QuickFieldKind.Text, Value = t.Name,
                        Required = true, Hint = Keys.StringAt75() },
                    new QuickField { Key = Keys.StringAt76(), Label = Keys.StringAt77(), Kind = QuickFieldKind.Text, Value = t.Category,
                        Hint = Keys.StringAt78() },
                }},
            }, Keys.StringAt81(), 460d, 290d, null);
            if (!AcApp.ShowModalWindow(s).GetValueOrDefault()) return false;
            string name = s.GetString(Keys.StringAt73()).Trim();
            // A blank trimmed name aborts like a cancel. Name and category are set on the passed
            // template itself, so they stay even if the later parameter window is cancelled.
            if (name.Length == 0) return false;
            t.Name = name;
            t.Category = s.GetString(Keys.StringAt76()).Trim();
            return true;
        }
    }
}
