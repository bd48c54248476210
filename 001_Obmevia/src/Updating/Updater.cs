/*
 * Installs a package into a target folder in place. The static Update builds a one-shot instance
 * that reads the package's manifest, update settings and file system, then runs fixed steps:
 * refuse a different product or a downgrade, run the before commands, empty the target apart from
 * kept entries (optionally zipping each removed file into a backup), copy every package file
 * across, and run the after commands. Keep rules come from file paths, folder paths, regex
 * patterns and the running entry assembly's own file, and the cleaning and copying passes share
 * them. A step that throws stops all later steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Obmevia.Collections;
using Obmevia.Text;
using Obmevia.Vfs;
using Obmevia.Vfs.Implementions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Obmevia.Updating
{
    public class Updater
    {
        /// <summary>
        /// An empty or null temp folder falls back to the system temp path and a null logger
        /// becomes a no-op logger, so the instance never checks these for null.
        /// </summary>
        public static void Update(string targetFolder, Package package, IUpdatingEnvironment environment, string tempFolder = null, string backupFile=  null, ILogger logger = null)
        {
            new Updater(targetFolder, package, environment, tempFolder.IfNullOrEmptyThen(Path.GetTempPath()), backupFile, logger ?? NullLogger.Instance).Update();
        }

        /// <summary>
        /// Captures the package data and creates the target folder when it is missing, so the
        /// destination file system has a root to work on.
        /// </summary>
        private Updater(string targetFolder, Package package, IUpdatingEnvironment environment, string tempFolder, string backupFile, ILogger logger)
        {
            _targetFolder = targetFolder;
            _tempFolder = tempFolder;
            _backupFile = backupFile;
            _environment = environment;
            _logger = logger;
            _manifest = package.GetManifest();
            _configs = package.GetUpdateConfigs();

            _source = package.GetFileSystem();

            _logger.LogInformation(new EventId(1), "About to update {folder} to {product}({verison})", targetFolder, _manifest.Product, _manifest.Version);
            if (!Directory.Exists(targetFolder))
            {
                _logger.LogInformation(new EventId(2), "Creating folder {folder}", targetFolder);
                Directory.CreateDirectory(targetFolder);
            }

            // The destination is a physical file system rooted at the target folder; every path
            // used below is a virtual path relative to it.
            var destFileSystem = PhysicalFileSystem.Windows(targetFolder);

            _dest = destFileSystem;

            // Locates the running program's own assembly so ShouldKeep can stop it from being
            // deleted. Each failure here is only logged and leaves _selfPath null.
            var entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly != null)
            {
                string assemblyPath = null;
                try
                {
                    assemblyPath = entryAssembly.Location;
                }
                catch (NotSupportedException ex)
                {
                    logger.LogDebug(new EventId(3), ex, "Could not resolve location of entry assembly {assembly}", entryAssembly.FullName);
                }

                if (assemblyPath.NotNullNorEmpty())
                {
                    try
                    {
                        // An ArgumentException from this conversion is logged as the assembly
                        // lying outside the target folder, in which case there is nothing inside
                        // it to protect.
                        _selfPath = destFileSystem.VirtualPathFromPhysicalPath(assemblyPath, true);
                        logger.LogDebug(new EventId(4), "Location of entry assembly {assembly} is: {path}", entryAssembly.FullName, _selfPath);
                    }
                    catch (ArgumentException)
                    {
                        logger.LogDebug(new EventId(5), "Location of entry assembly {assembly} is: {path}, outside of {folder}", entryAssembly.FullName, assemblyPath, targetFolder);
                    }
                }
                else
                {
                    logger.LogDebug(new EventId(6), "Entry assembly {assembly} has no location", entryAssembly.FullName);
                }
            }
            else
            {
                logger.LogDebug(new EventId(7), "Could not resolve entry assembly");
            }
        }


        private readonly string _targetFolder;
        private readonly string _tempFolder;
        private readonly string _backupFile;
        private readonly IUpdatingEnvironment _environment;
        private readonly ILogger _logger;

        private readonly Manifest _manifest;
        private readonly UpdateConfigs _configs;

        private readonly IFileSystem _source;
        private readonly IFileSystem _dest;

        /// <summary>
        /// These lists are built at the start of CleanDestFolder and stay null until then;
        /// CopyNewFiles also calls ShouldKeep, so it must run after cleaning.
        /// </summary>
        private List<VPath> _keepFiles;
        private List<VPath> _keepFolders;
        private List<Regex> _keepOldPatterns;

        /// <summary>
        /// Set only during the cleaning pass when a backup file is given, and disposed in
        /// CleanDestFolder's finally block.
        /// </summary>
        private ZipArchive _backupArchive;

        /// <summary>
        /// Virtual path of the entry assembly when it lies inside the target folder, otherwise
        /// null.
        /// </summary>
        private readonly VPath? _selfPath;

        /// <summary>
        /// Order matters: the version check runs before anything is touched, cleaning must precede
        /// copying so the keep lists exist, and the after commands run only when copying finished
        /// without throwing.
        /// </summary>
        private void Update()
        {
            CheckProductVersion();
            ProcessBeforeUpdate();
            CleanDestFolder();

            CopyNewFiles();

            ProcessAfterUpdate();

            _logger.LogInformation("Update completed");
        }

        private void CheckProductVersion()
        {
            // No manifest in the target is treated as a fresh install and passes the check.
            var destManifest = Package.ReadManifest(_targetFolder);

            if (destManifest != null)
            {
                _logger.LogInformation(new EventId(10), "Manifest in folder {folder}: product = {product}, version = {version}", _targetFolder, destManifest.Product, destManifest.Version);
                if (destManifest.Product != _manifest.Product)
                {
                    throw new ProductDifferentException(destManifest.Product, _manifest.Product);
                }

                // Equal versions pass, so the same version can be reinstalled; when either version
                // is null the downgrade check is skipped.
                if (destManifest.Version != null && _manifest.Version != null && destManifest.Version > _manifest.Version)
                {
                    throw new InvalidVersionException(destManifest.Product, destManifest.Version, _manifest.Version);
                }
            }
            else
            {
                _logger.LogInformation(new EventId(11), "Manifest not found in folder {folder}", _targetFolder);
            }
        }

        private void ProcessBeforeUpdate()
        {
            _logger.LogInformation(new EventId(21), "Runing before update script");
            RunCommands(_configs.BeforeUpdateCommands);
        }


        #region clear dest folder

        private void CleanDestFolder()
        {
            // Keep paths are canonicalised through the destination file system so Contains and the
            // ancestor checks compare like with like. Folder entries lose any trailing slashes or
            // backslashes and get one backslash, e.g. "logs/" becomes "logs\".
            _keepFiles = _configs.KeepOldFiles.Select(x => _dest.GetCanonicalPath(new VPath(x))).ToList();
            _keepFolders = _configs.KeepOldFolders.Select(x =>
                _dest.GetCanonicalPath(new VPath(x.TrimEnd('/', '\\') + "\\"))).ToList();
            // Patterns are compiled before the backup is opened, so an invalid regex throws before
            // any file is backed up or deleted.
            _keepOldPatterns = _configs.KeepOldPatterns.Select(x => new Regex(x)).ToList();

            if (_backupFile.NotNullNorEmpty())
            {
                // FileMode.Create overwrites an existing backup file; the archive owns the stream
                // and closes it when disposed.
                var stream = File.Open(_backupFile,FileMode.Create,FileAccess.ReadWrite,FileShare.None);
                _backupArchive = new ZipArchive(stream, ZipArchiveMode.Create);
            }

            try
            {
                CleanDestFolder(VPath.Root);
            }
            finally
            {
                if (_backupArchive != null)
                {
                    _backupArchive.Dispose();
                }
            }
        }

        /// <summary>
        /// Recursively empties one folder and returns true when anything in it or below it was
        /// kept. A subfolder is deleted only when nothing under it was kept. For example, with
        /// pattern "\.log$", a file \logs\a.log is kept, the recursion into \logs returns true, and
        /// \logs survives while its other files are removed.
        /// </summary>
        private bool CleanDestFolder(VPath folder)
        {
            bool kept = false;

            foreach (var file in _dest.GetFiles(folder).AsList())
            {
                if (ShouldKeep(file))
                {
                    kept = true;
                    _logger.LogInformation(new EventId(31), "File {file} keeped", file);
                    continue;
                }

                // The entry name is the virtual path without its leading separator, so the zip
                // mirrors the folder layout; the copy happens before the file is deleted.
                if (_backupArchive != null)
                {
                    using (var entryStream = _backupArchive
                        .CreateEntry(file.PathText.TrimStart(VPath.DirectorySeparatorChar), CompressionLevel.Fastest).Open())
                    using (var fileStream = _dest.OpenRead(file))
                    {
                        fileStream.CopyTo(entryStream);
                    }
                }

                // A failed delete is not acted on here. If the package holds the same file,
                // CopyNewFiles tries again and fails the update when that also fails.
                DeleteEntry(_dest, file);
            }

            foreach (var subFolder in _dest.GetDirectories(folder).AsList())
            {
                if (ShouldKeep(subFolder))
                {
                    kept = true;
                    _logger.LogInformation(new EventId(32), "Folder {folder} keeped", subFolder);
                    continue;
                }

                var subFolderKept = CleanDestFolder(subFolder);
                kept |= subFolderKept;
                if (!subFolderKept)
                {
                    DeleteEntry(_dest, subFolder);
                }
            }

            return kept;
        }


        /// <summary>
        /// A file is kept when listed, when it lies under a kept folder, or when it is the running
        /// assembly. A folder is kept when listed, when it contains a kept file, or when it
        /// contains the running assembly, and a kept folder is skipped without being cleaned.
        /// Patterns apply to both and are tested against the path text.
        /// </summary>
        private bool ShouldKeep(VPath path)
        {
            if (path.IsFile)
            {
                if (_keepFiles.Contains(path))
                    return true;
                if (_keepFolders.Any(path.IsDescendantOf))
                    return true;

                if (path == _selfPath) return true;
            }
            else
            {
                if (_keepFolders.Contains(path))
                    return true;
                if (_keepFiles.Any(path.IsAncestorOf))
                    return true;
                if (_selfPath != null && _selfPath.Value.IsDescendantOf(path))
                    return true;
            }

            return _keepOldPatterns.Count > 0 && _keepOldPatterns.Any(r => r.IsMatch(path.PathText));
        }

        /// <summary>
        /// Returns true when the entry is gone and false when every attempt failed; delete failures
        /// are logged, not thrown. Force deletion is used only when the file system is physical and
        /// the environment supports it.
        /// </summary>
        private bool DeleteEntry(IFileSystem fs, VPath path)
        {
            var physicalFs = fs as PhysicalFileSystem;

            var canForceDelete = physicalFs != null && _environment.SupportsForceDelete;

            if (path.IsFile)
            {
                _logger.LogInformation(new EventId(41), "Deleting file {path}", path);
                try
                {
                    fs.DeleteFile(path);
                    return true;
                }
                catch
                {
                    // A file gets up to 10 more attempts with a 100 ms pause after each failure,
                    // about one second in all. The logged try number counts from 0.
                    for (int i = 0; i < 10; i++)
                    {
                        try
                        {
                            if (canForceDelete)
                            {
                                _environment.ForceDeleteFile(physicalFs.PhysicalPathFromVirtualPath(path));
                            }
                            else
                            {
                                fs.DeleteFile(path);
                            }
                            return true;
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(new EventId(42), e, "Unable to delete file {path}, this is try #{times}", path,i);
                        }

                        Thread.Sleep(TimeSpan.FromMilliseconds(100));
                    }

                    return false;
                }
            }
            else
            {
                _logger.LogInformation(new EventId(43), "Deleting folder {path}", path);
                try
                {
                    fs.DeleteDirectory(path);
                    return true;
                }
                catch
                {
                    // A folder gets a single further attempt with no pause.
                    try
                    {
                        if (canForceDelete)
                        {
                            _environment.ForceDeleteDirectory(physicalFs.PhysicalPathFromVirtualPath(path));
                        }
                        else
                        {
                            fs.DeleteDirectory(path);
                        }

                        return true;
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(new EventId(44), e, "Unable to delete folder {path}", path);
                        return false;
                    }
                }
            }
        }

        #endregion

        #region copy

        private void CopyNewFiles()
        {
            CopyNewFiles(VPath.Root);
        }

        /// <summary>
        /// Copies each package file to the same virtual path in the destination, folder by folder,
        /// depth first. An existing destination file that matches a keep rule is left as it is; any
        /// other is deleted first, and a failed delete aborts the update with
        /// UpdateFailedException.
        /// </summary>
        private void CopyNewFiles(VPath folder)
        {
            _logger.LogInformation(new EventId(51), "Copying folder {path}", folder);
            foreach (VPath sourceFile in _source.GetFiles(folder))
            {
                if (_dest.FileExists(sourceFile))
                {
                    if (ShouldKeep(sourceFile))
                    {
                        _logger.LogInformation(new EventId(52), "Skipping file {path}", sourceFile);
                        continue;
                    }

                    bool destDeleted = DeleteEntry(_dest, sourceFile);
                    if (!destDeleted)
                    {
                        throw new UpdateFailedException($"Can't delete file {sourceFile}, update failed", null);
                    }
                }

                // Parent folders are created on demand because cleaning may have removed them, or
                // the package may bring new ones.
                var destFolderExists = _dest.DirectoryExists(sourceFile.ParentPath);
                if (!destFolderExists)
                {
                    _logger.LogInformation(new EventId(53), "Creating folder {folder}", sourceFile.ParentPath);
                    _dest.CreateDirectory(sourceFile.ParentPath);
                }

                using (var sourceStream = _source.OpenRead(sourceFile))
                using (var destStream = _dest.OpenWrite(sourceFile, true, true))
                {
                    _logger.LogInformation(new EventId(54), "Copying file {file}", sourceFile);
                    sourceStream.CopyTo(destStream);
                }
            }

            foreach (var subFolder in _source.GetDirectories(folder))
            {
                CopyNewFiles(subFolder);
            }
        }

        #endregion

        private void ProcessAfterUpdate()
        {
            _logger.LogInformation(new EventId(61), "Runing after update script");
            RunCommands(_configs.AfterUpdateCommands);
        }

 
        /// <summary>
        /// Joins the commands with newlines into one batch file in the temp folder, named by a new
        /// GUID plus the environment's batch extension. It runs that file with the quoted target
        /// folder as its argument, then deletes it. With no commands no file is written and nothing
        /// runs.
        /// </summary>
        private void RunCommands(IEnumerable<string> commands)
        {
            var cmdText = commands.JoinAsString(Environment.NewLine);
            if (cmdText.Length == 0)
            {
                return;
            }
            var path = Path.Combine(_tempFolder, Guid.NewGuid() + _environment.BatchFileExtension);
            File.WriteAllText(path,cmdText,Encoding.Default);
            _logger.LogInformation(new EventId(71), "Creating batch file {path} with contents: {cmds}", path, cmdText);
            var executeResult = _environment.RunBatchFile(path, "\"" + _targetFolder + "\"");
            _logger.LogInformation(new EventId(72), "Deleting batch file {path}", path);
            File.Delete(path);
            // The batch file is already deleted when this throws. A failing before script stops
            // the update ahead of cleaning, while a failing after script throws once the files are
            // already copied.
            if (executeResult.ExitCode != 0)
            {
                throw new ArgumentException($"Command execute error，exit code: {executeResult.ExitCode}, commands: {cmdText}");
            }
        }
    }
}
