/*
 * File entry that passes requests for timestamps, size and streams on its path to its owning file
 * system. It counts as equal to another file only when both have the same file system and an
 * ordinally equal path.
 */
using System;
using System.IO;
namespace Obmevia.Vfs
{
  public sealed class VFile : VEntry, IEquatable<VFile>
  {
    internal VFile(IFileSystem fs, VPath path) : base(fs, path) { }

    /// <summary>
    /// Each property calls GetFileInfo again, so nothing is cached and reading two properties makes
    /// two lookups.
    /// </summary>
    public DateTime CreationTime => FileSystem.GetFileInfo(Path).CreationTime;

    public DateTime LastWriteTime => FileSystem.GetFileInfo(Path).LastWriteTime;

    public long Length => FileSystem.GetFileInfo(Path).Length;

    public Stream OpenRead() => FileSystem.OpenRead(Path);

    public Stream Open() => FileSystem.Open(Path);

    public Stream OpenWrite() => FileSystem.OpenWrite(Path, false, false);

    #region Equatable

    public bool Equals(VFile other)
    {
      if (other == null) return false;
      return FileSystem == other.FileSystem && Path == other.Path;
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as VFile);
    }

    public override int GetHashCode()
    {
      return FileSystem.GetHashCode() ^ Path.GetHashCode();
    }

    public override string ToString()
    {
      return Path.ToString();
    }

    #endregion
  }
}
