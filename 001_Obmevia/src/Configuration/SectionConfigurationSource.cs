/*
 * Builds the inner source with the same builder and wraps the resulting provider so its keys are
 * mounted beneath the section path.
 */
using Microsoft.Extensions.Configuration;

namespace Obmevia.Configuration {
    internal class SectionConfigurationSource : IConfigurationSource {
        private readonly string _sectionPath;
        private readonly IConfigurationSource _innerSource;

        public SectionConfigurationSource(string sectionPath, IConfigurationSource innerSource) {
            // Trimmed the same way as in the provider, so a null path or a trailing delimiter is
            // normalised.
            _sectionPath = (sectionPath ?? "").TrimEnd(ConfigurationPath.KeyDelimiter.ToCharArray());
            _innerSource = innerSource;
        }

        IConfigurationProvider IConfigurationSource.Build(IConfigurationBuilder builder) {
            var innerProvider = _innerSource.Build(builder);
            return new SectionConfigurationProvider(_sectionPath, innerProvider);
        }
    }
}
