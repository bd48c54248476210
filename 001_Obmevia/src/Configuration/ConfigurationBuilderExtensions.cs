/*
 * Mounts configuration sources under a section path by wrapping each one in a
 * SectionConfigurationSource built from that path. SectionConfigurationBuilder stands in for the
 * real builder inside a callback. Library helpers such as AddJsonFile that call Add on it
 * therefore get their sources wrapped too. AddDirectory feeds JSON, XML and INI files from a file
 * provider through that mechanism, naming sections after folders and files unless unifiedSection
 * puts them all in one section.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;

namespace Obmevia.Configuration
{
	public static class ConfigurationBuilderExtensions
	{
		/// <summary>
		/// The source is created with its parameterless constructor. configureSource may be null,
		/// in which case the source is added unconfigured.
		/// </summary>
		public static IConfigurationBuilder AddSection<TSource>(this IConfigurationBuilder builder, string sectionPath,
			Action<TSource> configureSource) where TSource : IConfigurationSource, new()
		{
			var source = new TSource();
			configureSource?.Invoke(source);

			return builder.Add(new SectionConfigurationSource(sectionPath, source));
		}

		public static IConfigurationBuilder AddSection(this IConfigurationBuilder builder, string sectionPath,
			Action<IConfigurationBuilder> addSources)
		{
			IConfigurationBuilder nested = new SectionConfigurationBuilder(sectionPath, builder);
			addSources(nested);

			// Returns the outer builder, not the nested one, so calls chained after this one add
			// sources unwrapped.
			return builder;
		}

		public static IConfigurationBuilder AddDirectory(this IConfigurationBuilder builder, string directoryPath,
			string sectionPath = null, bool subDirectories = false, bool unifiedSection = false,
			bool reloadOnChange = false,
			IFileProvider provider = null)
		{
			provider = provider ?? builder.GetFileProvider();
			foreach (IFileInfo f in provider.GetDirectoryContents(directoryPath))
			{
				// Only this top level checks subDirectories; once AddConfigFile enters a folder,
				// it descends into every folder below it.
				if (!f.IsDirectory || subDirectories)
				{
					AddConfigFile(builder, f, sectionPath, unifiedSection, reloadOnChange, directoryPath, provider);
				}
			}

			return builder;
		}

		private static void AddConfigFile(IConfigurationBuilder builder, IFileInfo file, string sectionPath, bool unifiedSection,
			bool reloadOnChange, string parentPath, IFileProvider provider)
		{
			string fileName = file.Name;
			string filePath = parentPath + "/" + fileName;

			if (file.IsDirectory)
			{
				string newSectionPath = sectionPath;
				if (!unifiedSection)
				{
					// Example: sectionPath "app" and folder "conf" give "app:conf". With a null
					// sectionPath the joined ":conf" has its leading delimiter trimmed to "conf".
					newSectionPath = (newSectionPath + ConfigurationPath.KeyDelimiter + fileName).TrimStart(ConfigurationPath.KeyDelimiter.ToCharArray());
				}

				foreach (IFileInfo f in provider.GetDirectoryContents(filePath))
				{
					AddConfigFile(builder, f, newSectionPath, unifiedSection, reloadOnChange, filePath, provider);
				}

				return;
			}

			string fileSectionPath = sectionPath;
			if (!unifiedSection)
			{
				// The extension is dropped, so "db.json" inside folder "conf" with no starting
				// section lands in section "conf:db".
				fileSectionPath = (fileSectionPath + ConfigurationPath.KeyDelimiter + System.IO.Path.GetFileNameWithoutExtension(fileName)).TrimStart(ConfigurationPath.KeyDelimiter.ToCharArray());
			}

			// Extensions match case-insensitively, and files with any other extension are skipped.
			// Each file is added as optional, so a file that is missing when the configuration is
			// built does not fail it.
			if (filePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
			{
				AddSection(builder, fileSectionPath, b => b.AddJsonFile(provider, filePath, true, reloadOnChange));
			}
			else if (filePath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
			{
				AddSection(builder, fileSectionPath, b => b.AddXmlFile(provider, filePath, true, reloadOnChange));
			}
			else if (filePath.EndsWith(".ini", StringComparison.OrdinalIgnoreCase))
			{
				AddSection(builder, fileSectionPath, b => b.AddIniFile(provider, filePath, true, reloadOnChange));
			}
		}
	}

	internal class SectionConfigurationBuilder : IConfigurationBuilder
	{
		private readonly string _sectionPath;
		private readonly IConfigurationBuilder _actualBuilder;

		public SectionConfigurationBuilder(string sectionPath, IConfigurationBuilder actualBuilder)
		{
			// A null path becomes empty, and trailing delimiters are trimmed, so "app:" and "app"
			// name the same section.
			_sectionPath = (sectionPath ?? "").TrimEnd(ConfigurationPath.KeyDelimiter.ToCharArray());
			_actualBuilder = actualBuilder;
		}

		public System.Collections.Generic.IDictionary<string, object> Properties => _actualBuilder.Properties;

		public System.Collections.Generic.IList<IConfigurationSource> Sources => _actualBuilder.Sources;


		public IConfigurationBuilder Add(IConfigurationSource source)
		{
			_actualBuilder.Add(new SectionConfigurationSource(_sectionPath, source));

			return this;
		}

		public IConfigurationRoot Build()
		{
			throw new NotSupportedException();
		}
	}
}
