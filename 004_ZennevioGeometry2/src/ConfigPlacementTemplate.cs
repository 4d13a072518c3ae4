using Zennevio.Core;

namespace Zennevio.Geometry2
{
    /// <summary>Template ids that placement treats apart.</summary>
    internal static class ConfigPlacementTemplate
    {
        /// <summary>The built-in lower (base) cabinet template.</summary>
        public const string StarterLowerTemplateId = TemplateCatalog.BaseId;
    }
}
