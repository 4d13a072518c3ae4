/*
 * Holds the capabilities an admin workbench can reach in its host, plus a read-only panel-group
 * snapshot record. Every callback is a nullable delegate, so a caller has to check for null before
 * invoking; a null slot means the host did not supply that action. The elevation members are
 * init-only and are fixed when the object is created, while the rest can be reassigned later. The
 * version and directory strings start as the NeedCad placeholder until the host assigns real
 * values.
 */
using System;
using System.Collections.Generic;

namespace Zennevio.Workbench.Admin
{
    /// <summary>立面分面组的工作台视图（只读快照）。</summary>
    public sealed record ElevationPanelGroup(
        string Id, long Revision, string Name,
        double Width, double Height, double LeftTrim, double RightTrim,
        ElevationPanelMember[] Members, string Diagnostic);

    /// <summary>后台对宿主的依附口子。</summary>
    public sealed class AdminHost
    {
        public Func<ElevationPanelGroup[]>? ListElevations { get; init; }
        /// <summary>
        /// Only this and DeleteElevation return a CommitResult; the edit, open and insert actions
        /// return nothing, so they report no outcome to the caller.
        /// </summary>
        public Func<string, long, string, string, double, CommitResult>? MoveElevationBoundary { get; init; }
        public Action<string>? EditElevation { get; init; }
        public Action<string>? OpenElevation { get; init; }
        public Action<string>? InsertElevation { get; init; }
        public Func<string, CommitResult>? DeleteElevation { get; init; }
        /// <summary>
        /// A const is copied into any code that references it. It is also the initial value of the
        /// three text properties below.
        /// </summary>
        public const string NeedCad = "需要在 CAD 里使用";

        /// <summary>
        /// These fields start at NeedCad rather than null, so reading Version, DataDirectory or
        /// LogDirectory before the host sets them yields the placeholder.
        /// </summary>
        private string _version = NeedCad;
        private string _dataDirectory = NeedCad;
        private string _logDirectory = NeedCad;

        /// <summary>
        /// The accessors do no validation; any assigned string replaces the placeholder as is.
        /// </summary>
        public string Version { get => _version; set => _version = value; }
        public string DataDirectory { get => _dataDirectory; set => _dataDirectory = value; }
        public string LogDirectory { get => _logDirectory; set => _logDirectory = value; }

        public Action<string>? OpenFolder { get; set; }

        public AliasSettings? Aliases { get; set; }
        public IReadOnlyDictionary<string, string>? AutoCadNames { get; set; }
        public string? AliasPath { get; set; }
        public Func<IReadOnlyList<TemplateRow>>? ListTemplates { get; set; }
        public Func<string, TemplateDetail>? GetTemplate { get; set; }
        public Func<string, BendTestReport>? BendTest { get; set; }
        public Func<CommitResult>? NewTemplate { get; set; }
        public Func<string, CommitResult>? CopyTemplate { get; set; }
        public Func<string, CommitResult>? EditTemplate { get; set; }
        public Func<string, CommitResult>? DeleteTemplate { get; set; }
        public Func<string, CommitResult>? SetDefaultTemplate { get; set; }
        public Func<string, CommitResult>? ImportTemplate { get; set; }
        public Func<string, string, CommitResult>? ExportTemplate { get; set; }
        public Func<CommitResult>? SyncTemplates { get; set; }
        /// <summary>
        /// Defaults to false until the host sets it, the same as CanEditSystemModules.
        /// </summary>
        public bool CanEditSystemTemplates { get; set; }
        public Func<string, CommitResult>? InsertTemplate { get; set; }
        public Func<ModuleCapture>? SaveFromDrawing { get; set; }
        public Func<ModuleItem, string, CommitResult>? InsertModule { get; set; }
        public Func<ModuleItem, string, CommitResult>? ApplyModuleStyle { get; set; }
        public Action? ModulesChanged { get; set; }
        public Func<CommitResult>? SyncSystemModules { get; set; }
        public Func<ModuleItem, string, CommitResult>? PublishSystemModule { get; set; }
        public Func<string, CommitResult>? DeleteSystemModule { get; set; }
        public bool CanEditSystemModules { get; set; }
        public Func<string>? CurrentAccountLabel { get; set; }
        public Func<CommitResult>? UploadAccountProfile { get; set; }
        public Func<CommitResult>? RestoreAccountProfile { get; set; }
        /// <summary>
        /// The token lets a caller cancel the update check; the result arrives as an UpdateSummary
        /// task.
        /// </summary>
        public Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<UpdateSummary>>? CheckUpdateAsync { get; set; }
        /// <summary>
        /// Progress is reported as a double through the given IProgress, and the outcome comes back
        /// as a CommitResult task.
        /// </summary>
        public Func<IProgress<double>, System.Threading.CancellationToken, System.Threading.Tasks.Task<CommitResult>>? DownloadAndInstallUpdateAsync { get; set; }
        public Action<AdminSettings>? Saved { get; set; }
        public Action<AliasSettings>? CommandsSaved { get; set; }
    }
}
