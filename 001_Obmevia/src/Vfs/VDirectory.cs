/*
 * Directory entry with value equality: two instances are equal when they share the same file
 * system and an ordinally equal path, and the hash XORs both parts so equal entries hash alike.
 */
using System;
namespace Obmevia.Vfs
{
  public sealed class VDirectory : VEntry, IEquatable<VDirectory>
  {
    internal VDirectory(IFileSystem fs, VPath path) : base(fs, path) { }

    #region Equatable

    public bool Equals(VDirectory other)
    {
      if (other == null) return false;
      return FileSystem == other.FileSystem && Path == other.Path;
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as VDirectory);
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
