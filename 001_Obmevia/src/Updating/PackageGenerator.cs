/*
 * Builds an update package from a folder of application files. The product name, version and build
 * time come from one of three sources: folder and file timestamps, the product-manifest and
 * update-configs JSON files in the folder, or ProductAttribute and UpdateConfigsAttribute read
 * from the folder's .exe and .dll files. When assemblies are the source, CombinePackageInfo merges
 * the per-assembly results. Each loader returns whether the manifest it produced is complete.
 * GeneratePackage then writes both JSON files into the source folder and zips it, so Package can
 * read them from the archive root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Obmevia.Collections;
using Obmevia.Text;
using Obmevia.Common;
using Obmevia.Json;
using Microsoft.Extensions.Logging;

namespace Obmevia.Updating
{
    public class PackageGenerateException : Exception
    {
        public PackageGenerateException(string message) : base(message)
        {
        }
    }

    public static class PackageGenerator
    {
        /// <summary>
        /// 通过文件信息生成产品信息
        /// </summary>
        /// <param name="folderPath">文件夹路径。以该文件夹名作为产品名，以该文件夹中文件的最后修改时间作为生成时间。</param>
        /// <param name="manifest"></param>
        /// <param name="logger">日志</param>
        /// <returns></returns>
        public static bool LoadPackageInfoFromFiles(string folderPath,  out Manifest manifest, ILogger logger = null)
        {
            // Trailing separators are trimmed first because GetFileName returns an empty string
            // for a path ending in a separator; for example, C:\apps\Demo\ yields Demo.
            var product = Path.GetFileName(Path.GetFullPath(folderPath).TrimEnd('/', '\\'));
            var buildTime = DateTime.MinValue;
            // Only top-level files are scanned, and the newest write time among them becomes the
            // build time; an empty folder leaves it at DateTime.MinValue.
            foreach (var file in Directory.EnumerateFiles(folderPath))
            {
                var sourceInfo = new FileInfo(file);
                if (sourceInfo.LastWriteTime > buildTime)
                    buildTime = sourceInfo.LastWriteTime;
            }
            // The version is derived from the build time, so it stays null when the folder had no
            // files.
            var version = buildTime != DateTime.MinValue ? buildTime.FromBuildTime() : null;
            manifest = new Manifest {Product = product, Version = version, BuildTime = buildTime};
            // The manifest is handed out even when it is incomplete, so callers can still inspect
            // it or merge it.
            return manifest.IsComplete();
        }

        /// <summary>
        /// 从配置文件读取产品信息
        /// </summary>
        /// <param name="folderPath">文件夹路径。读取其中的 product-manifest 和 update-configs 文件。</param>
        /// <param name="manifest">返回 更新产品信息</param>
        /// <param name="configs">返回更新配置文件</param>
        /// <param name="logger">日志</param>
        /// <returns></returns>
        public static bool LoadPackageInfoFromConfig(string folderPath, out Manifest manifest, out UpdateConfigs configs, ILogger logger = null)
        {
            // Both outputs start null. A file that is missing or fails to parse leaves its output
            // null and is only logged, never thrown.
            manifest = null;
            configs = null;
            var file = Path.Combine(folderPath, Package.ManifestFileName);
            if (File.Exists(file))
            {
                try
                {
                    manifest = JsonSerialization.FromString<Manifest>(File.ReadAllText(file, Encoding.UTF8));
                    logger?.LogInformation(11, "Manifest load from {path}", file);
                }
                catch (Exception e)
                {
                    logger?.LogInformation(12, e, "Manifest load failed from {path}", file);
                }
            }
            else
            {
                logger?.LogInformation(13, "Manifest file does not exist at {path}", file);

            }

            var cfgFile = Path.Combine(folderPath, Package.UpdateConfigsFileName);
            if (File.Exists(cfgFile))
            {
                try
                {
                    configs = JsonSerialization.FromString<UpdateConfigs>(File.ReadAllText(cfgFile, Encoding.UTF8));
                    logger?.LogInformation(14, "UpdateConfigs load from {path}", cfgFile);
                }
                catch (Exception e)
                {
                    logger?.LogInformation(15, e, "UpdateConfigs load failed from {path}", cfgFile);
                }
            }
            else
            {
                logger?.LogInformation(16, "UpdateConfigs file does not exist at {path}", cfgFile);
            }
            // The result depends only on the manifest; a missing or unreadable update-configs file
            // still returns true when the manifest is complete.
            return manifest?.IsComplete() ?? false;
        }

        /// <summary>
        /// 通过主程序集读取产品信息
        /// </summary>
        /// 
        /// <param name="folderPath">
        /// 搜索*.exe和*.dll。
        /// 通过读取 Obmevia.Updating.ProductAttribute 获取产品名。
        /// 通过读取 Obmevia.Updating.UpdateConfigsAttribute 获取更新配置。
        /// </param>
        /// <param name="manifest">返回更新产品信息</param>
        /// <param name="configs">返回更新配置文件</param>
        /// <param name="logger">日志</param>
        /// <returns></returns>
        public static bool LoadPackageInfoFromAssemblies(string folderPath, out Manifest manifest, out UpdateConfigs configs, ILogger logger = null)
        {
            manifest = null;
            configs = null;
            // Only the folder's top level is searched, executables before libraries. The order
            // matters because CombinePackageInfo takes each manifest field from the first assembly
            // that supplies it.
            var assemblyFilePaths = Directory.EnumerateFiles(folderPath, "*.exe").Concat(Directory.EnumerateFiles(folderPath, "*.dll"));
            var manifestList = new List<Manifest>();
            var configsList = new List<UpdateConfigs>();
            foreach (var filePath in assemblyFilePaths)
            {
                // The per-assembly return value is ignored, so partial manifests are still
                // collected and fields can be filled from several assemblies.
                LoadPackageInfoFromAssembly(filePath, out var tempManifest, out var tempConfigs, logger);
                if (tempManifest != null)
                    manifestList.Add(tempManifest);
                if (tempConfigs != null)
                    configsList.Add(tempConfigs);
            }
            // The null outputs are replaced by CombinePackageInfo's new objects, so after this
            // call manifest and configs are non-null even when no assembly supplied anything.
            return CombinePackageInfo(manifestList, configsList, out manifest, out configs);
        }

        /// <summary>
        /// 通过主程序集读取产品信息
        /// </summary>
        /// <param name="filePath">主程序集路径。通过读取 Obmevia.Updating.ProductAttribute 获取产品名。通过读取 Obmevia.Updating.UpdateConfigsAttribute 获取更新配置。</param>
        /// <param name="manifest">返回更新产品信息</param>
        /// <param name="configs">返回更新配置文件</param>
        /// <param name="logger">日志</param>
        /// <returns></returns>
        public static bool LoadPackageInfoFromAssembly(string filePath, out Manifest manifest, out UpdateConfigs configs, ILogger logger = null)
        {
            manifest = null;
            configs = null;
            var fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists)
            {
                logger?.LogInformation(21, "Assembly file not exists at {path}", filePath);
                return false;
            }
            logger?.LogInformation(21, "Generating manifest from main file {path}", filePath);
            System.Reflection.Assembly assembly;
            try
            {
                // Reflection-only loading reads metadata without running the assembly's code.
                // Runtimes without it throw PlatformNotSupportedException, and the fallback
                // LoadFrom then loads the assembly into the running process.
                assembly = System.Reflection.Assembly.ReflectionOnlyLoadFrom(filePath);
            }
            catch (PlatformNotSupportedException)
            {
                try
                {
                    assembly = System.Reflection.Assembly.LoadFrom(filePath);
                }
                catch (Exception e)
                {
                    logger?.LogError(23, e, "Exception generating manifest from main file {path}", filePath);
                    return false;
                }
            }
            catch (Exception e)
            {
                logger?.LogError(23, e, "Exception generating manifest from main file {path}", filePath);
                return false;
            }
            if (GenerateManifestFromAssembly(assembly, out var product, out var version, logger))
            {
                // BuildTime comes from the assembly file's last write time, not from any
                // attribute.
                manifest = new Manifest { Product = product, Version = version, BuildTime = fileInfo.LastWriteTime };
            }
            else
            {
                logger?.LogError(24, "Failed to generate manifest from main file {path}", filePath);
            }
            // The settings are read independently of the manifest, so configs may be set when the
            // manifest failed, and the reverse.
            if (!GenerateUpdateConfigsFromAssembly(assembly, out configs, logger))
            {
                logger?.LogError(25, "Failed to generate manifest from main file {path}", filePath);
            }
            return manifest?.IsComplete() ?? false;
        }

        /// <summary>
        /// Takes the product name from ProductAttribute's single string constructor argument and
        /// the version from the assembly name. Attributes are matched by full type name through
        /// CustomAttributeData, which also works for reflection-only loads, where attribute
        /// instances can't be created.
        /// </summary>
        private static bool GenerateManifestFromAssembly(System.Reflection.Assembly assembly, out string product, out Version version, ILogger logger = null)
        {
            product = null;
            version = null;
            var type = typeof(ProductAttribute);
            System.Reflection.CustomAttributeData attr;
            try
            {
                // SingleOrDefault throws InvalidOperationException on two or more matches, which
                // is caught below as the duplicate case; zero matches gives null.
                attr = assembly.GetCustomAttributesData().SingleOrDefault(x => x.AttributeType.FullName == type.FullName);
            }
            catch (InvalidOperationException)
            {
                logger?.LogInformation(31, "More than one ProductAttribute found in {assembly}", assembly.FullName);
                return false;
            }
            catch (Exception e)
            {
                logger?.LogInformation(31, e, "Unable to find ProductAttribute in {assembly}", assembly.FullName);
                return false;
            }
            if (attr == null)
            {
                logger?.LogInformation(32, "No ProductAttribute found in {assembly}", assembly.FullName);
                return false;
            }
            if (attr.ConstructorArguments.Count != 1)
            {
                logger?.LogInformation(33, "ProductAttribute in {assembly} constructor doesn't match, expecting arguments count: 1 , actually: {count}", assembly.FullName, attr.ConstructorArguments.Count);
                return false;
            }

            var productValue = attr.ConstructorArguments[0];
            // A null string argument also fails this as-cast, so it is reported as a type
            // mismatch.
            product = productValue.Value as string;
            if (product == null)
            {
                logger?.LogInformation(34, "ProductAttribute in {assembly} constructor doesn't match, expecting argument type: string , actually: {type}", assembly.FullName, productValue.ArgumentType.FullName);
                return false;
            }
            version = assembly.GetName().Version;
            return true;
        }

        /// <summary>
        /// Fills UpdateConfigs from the named string-array properties of UpdateConfigsAttribute. An
        /// absent property adds nothing, while a property of any other type aborts the whole result
        /// and leaves configs null.
        /// </summary>
        private static bool GenerateUpdateConfigsFromAssembly(System.Reflection.Assembly assembly, out UpdateConfigs configs, ILogger logger = null)
        {
            configs = null;
            var type = typeof(UpdateConfigsAttribute);
            System.Reflection.CustomAttributeData attr;
            try
            {
                attr = assembly.GetCustomAttributesData().SingleOrDefault(x => x.AttributeType.FullName == type.FullName);
            }
            catch (InvalidOperationException)
            {
                logger?.LogInformation(41, "More than one UpdateConfigsAttribute found in {assembly}", assembly.FullName);
                return false;
            }
            catch (Exception e)
            {
                logger?.LogInformation(41, e, "Unable to find UpdateConfigsAttribute in {assembly}", assembly.FullName);
                return false;
            }
            if (attr == null)
            {
                logger?.LogInformation(42, "No UpdateConfigsAttribute found in {assembly}", assembly.FullName);
                return false;
            }

            // The lists are filled on a fresh instance that is published to configs only after
            // every property has passed, so a failure never hands out partly filled settings.
            var c = new UpdateConfigs();

            if (!GetConfigStr(43, "KeepOldFiles", c.KeepOldFiles))
            {
                return false;
            }

            if (!GetConfigStr(44, "KeepOldFolders", c.KeepOldFolders))
            {
                return false;
            }

            if (!GetConfigStr(45, "BeforeUpdateCommands", c.BeforeUpdateCommands))
            {
                return false;
            }

            if (!GetConfigStr(46, "AfterUpdateCommands", c.AfterUpdateCommands))
            {
                return false;
            }

            if (!GetConfigStr(47, "KeepOldPatterns", c.KeepOldPatterns))
            {
                return false;
            }
            configs = c;
            return true;

            // Local helper that captures attr, assembly and logger and appends the named
            // property's strings to the given list of c.
            bool GetConfigStr(EventId eventId, string propertyName, List<string> target)
            {
                if (!GetStringsArgumentValue(attr.NamedArguments, propertyName, out var arr))
                {
                    logger?.LogInformation(eventId, "Invalid property {property} on UpdateConfigsAttribute in {assembly}", propertyName, assembly.FullName);
                    return false;
                }
                if (arr != null)
                {
                    target.AddRange(arr);
                }
                return true;
            }
        }

        /// <summary>
        /// 获取字符串数据参数
        /// </summary>
        /// <param name="arguments"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns>成功返回 true。当字符串数据参数不存在，返回 true ，而 value参数的值是 null。</returns>
        private static bool GetStringsArgumentValue(IList<System.Reflection.CustomAttributeNamedArgument> arguments, string name, out string[] value)
        {
            // FirstOrDefault on this struct list yields a default argument when the name is
            // missing, and its TypedValue.ArgumentType is null; that is how absence is detected.
            value = null;
            var arg = arguments.FirstOrDefault(x => x.MemberName == name);
            if (arg.TypedValue.ArgumentType == null)
                return true;
            if (arg.TypedValue.ArgumentType != typeof(string[]))
                return false;
            // Array values in attribute metadata are stored as a collection of
            // CustomAttributeTypedArgument rather than a string[], so each element's Value is
            // unwrapped separately.
            var items = arg.TypedValue.Value as IEnumerable<System.Reflection.CustomAttributeTypedArgument>;
            value = items?.Select(x => x.Value as string).ToArray();
            return true;
        }

        /// <summary>
        /// Merges partial results. Each manifest field takes the first value that is set, and the
        /// loop stops once the manifest is complete; every settings list is concatenated across all
        /// inputs without removing duplicates. For example, {Product=A, Version=null} followed by
        /// {Product=B, Version=1.2} gives Product A with Version 1.2.
        /// </summary>
        public static bool CombinePackageInfo(IEnumerable<Manifest> manifestList, IEnumerable<UpdateConfigs> configsList, out Manifest manifest, out UpdateConfigs configs)
        {
            // Both outputs are always new objects, and the AddRange calls below need the new
            // UpdateConfigs to have its lists created.
            manifest = new Manifest();
            configs = new UpdateConfigs();
            foreach (var m in manifestList)
            {
                if (manifest.Product.IsNullOrEmpty())
                    manifest.Product = m.Product;
                if (manifest.Version == null)
                    manifest.Version = m.Version;
                // DateTime.MinValue marks an unset BuildTime, matching what
                // LoadPackageInfoFromFiles produces for a folder without files.
                if (manifest.BuildTime == DateTime.MinValue)
                    manifest.BuildTime = m.BuildTime;
                if (manifest.IsComplete())
                    break;
            }

            foreach (var c in configsList)
            {
                if (c.KeepOldFiles.NotNullNorEmpty())
                    configs.KeepOldFiles.AddRange(c.KeepOldFiles);
                if (c.KeepOldFolders.NotNullNorEmpty())
                    configs.KeepOldFolders.AddRange(c.KeepOldFolders);
                if (c.KeepOldPatterns.NotNullNorEmpty())
                    configs.KeepOldPatterns.AddRange(c.KeepOldPatterns);
                if (c.BeforeUpdateCommands.NotNullNorEmpty())
                    configs.BeforeUpdateCommands.AddRange(c.BeforeUpdateCommands);
                if (c.AfterUpdateCommands.NotNullNorEmpty())
                    configs.AfterUpdateCommands.AddRange(c.AfterUpdateCommands);
            }
            return manifest?.IsComplete() ?? false;
        }

        /// <summary>
        /// 生成应用包
        /// </summary>
        public static void GeneratePackage(string sourceFolder, string targetFile, Manifest manifest, UpdateConfigs configs, ILogger logger = null)
        {
            // Only the product and version are enforced; null configs are serialized as a default
            // instance.
            if (manifest == null)
                throw new ArgumentNullException(nameof(manifest), "Product manifest must be provided");
            if (manifest.Product.IsNullOrEmpty())
                throw new PackageGenerateException("Product name is required");
            if (manifest.Version == null)
                throw new PackageGenerateException("Product version is required");
            configs = configs ?? new UpdateConfigs();
            var manifestFile = Path.Combine(sourceFolder, Package.ManifestFileName);
            logger?.LogInformation(51, "Saving manifest to {path}", manifestFile);
            // The JSON files are written into sourceFolder itself, so the folder is changed and
            // both files land at the zip root, where Package reads them.
            File.WriteAllText(manifestFile, JsonSerialization.ToString(manifest), Encoding.UTF8);
            var updateConfigsFile = Path.Combine(sourceFolder, Package.UpdateConfigsFileName);
            logger?.LogInformation(52, "Saving update configs to {path}", updateConfigsFile);
            File.WriteAllText(updateConfigsFile, JsonSerialization.ToString(configs), Encoding.UTF8);
            // ZipFile.CreateFromDirectory fails when the target already exists, so an old package
            // is deleted first.
            if (File.Exists(targetFile))
            {
                logger?.LogInformation(53, "Deleting file {path}", targetFile);
                File.Delete(targetFile);
            }
            logger?.LogInformation(54, "Saving file {path}", targetFile);
            // includeBaseDirectory is false, so entries are relative to sourceFolder and are not
            // nested under its name.
            ZipFile.CreateFromDirectory(sourceFolder, targetFile, CompressionLevel.Optimal, false);
            logger?.LogInformation(55, "Done.");
        }
    }
}
