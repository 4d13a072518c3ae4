using System.Collections.Generic;
using Localization;

namespace Zennevio.License
{
    /// <summary>
    /// One system template of the public catalog, shaped like SystemModuleItem. Version starts at 1.
    /// </summary>
    public sealed class SystemTemplateItem
    {
        public string Id { get; set; } = StringTable.GetText4();
        public int Version { get; set; } = 1;
        public string Json { get; set; } = StringTable.GetText4();
        public string UpdatedAtUtc { get; set; } = StringTable.GetText4();
    }

    /// <summary>
    /// The signed public template catalog, shaped like SystemModuleCatalogResponse.
    /// </summary>
    public sealed class SystemTemplateCatalogResponse
    {
        public long Revision { get; set; }
        public string UpdatedAtUtc { get; set; } = StringTable.GetText4();
        public string TemplatesSha256 { get; set; } = StringTable.GetText4();
        public List<SystemTemplateItem> Templates { get; set; } = new List<SystemTemplateItem>();
        public string ClientNonce { get; set; } = StringTable.GetText4();
        public string SignedPayload { get; set; } = StringTable.GetText4();
        public string Signature { get; set; } = StringTable.GetText4();
    }
}
