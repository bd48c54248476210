/*
 * Immutable path value in which a trailing separator marks a directory and a leading separator
 * marks an absolute path. Every member derives its answer from the one stored string: ParentPath
 * and DirectorySegments build on Name and HasParent, and Normalize, ChangeExtension and Append
 * rebuild new paths from those pieces. Equality, hashing and ordering are ordinal, so paths that
 * differ in case or in a trailing separator are distinct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Obmevia.Collections;

namespace Obmevia.Vfs
{
  public struct VPath : IEquatable<VPath>, IComparable<VPath>
  {
    public static readonly char DirectorySeparatorChar = '/';
    public static readonly string DirectorySeparator = DirectorySeparatorChar.ToString();

    public static readonly VPath Root = new VPath(DirectorySeparator);

    /// <summary>
    /// Null only in default(VPath), which IsValid reports; members that index this text then throw.
    /// </summary>
    private readonly string _pathText;

    public VPath(string path)
    {
      if (path == null) throw new ArgumentNullException(nameof(path));
      if (path == "") throw new Common.ArgumentEmptyException(nameof(path));
      // A bare '.' or '..' would otherwise be read as a file name, since only a trailing separator
      // marks a directory.
      if (path == "." || path == "..") throw new ArgumentException(@""".""  及 "".."" 是目录, 应该为 ""./"" 或 ""../""".Replace("  ", " "));

      // Runs of forward or back slashes collapse to one '/', so 'a\b//c' becomes 'a/b/c'; no other
      // normalization happens here.
      _pathText = Regex.Replace(path, @"[\\/]+", DirectorySeparator);
    }

    public VPath(IEnumerable<string> segments, bool isFile)
    {
      if (segments == null) throw new ArgumentNullException(nameof(segments));

      var segmentList = segments.AsList();
      if (segmentList.Count == 0) throw new Common.ArgumentEmptyException(nameof(segments));

      if (segmentList.Any(x => x == null)) throw new ArgumentNullException(nameof(segments));
      if (segmentList.Any(x => x.Length == 0)) throw new Common.ArgumentEmptyException(nameof(segments));
      if (segmentList.Any(x => x.IndexOf(DirectorySeparatorChar) >= 0)) throw new ArgumentException(nameof(segments));

      // The result never starts with a separator, so this constructor only yields relative paths;
      // ['a','b'] with isFile false gives 'a/b/'.
      var pathText = string.Join(DirectorySeparator, segmentList);
      pathText += (isFile ? "" : DirectorySeparator);

      _pathText = pathText;
    }

    public string PathText => _pathText;

    /// <summary>当前目录或文件名
    /// </summary>
    public string Name
    {
      get
      {
        if (IsRoot) return "";

        var text = PathText;
        // Drops a directory's trailing separator so the last segment can be found; '/a/b/' yields
        // 'b'.
        if (IsDirectory) text = text.Substring(0, text.Length - 1);

        var i = text.LastIndexOf(DirectorySeparatorChar);
        if (i < 0) return text;

        return text.Substring(i + 1);
      }
    }

    /// <summary>是否为根目录
    /// </summary>
    public bool IsRoot => _pathText == DirectorySeparator;

    /// <summary>是否为文件
    /// </summary>
    public bool IsFile => _pathText[_pathText.Length - 1] != DirectorySeparatorChar;

    /// <summary>是否为目录
    /// </summary>
    public bool IsDirectory => _pathText[_pathText.Length - 1] == DirectorySeparatorChar;

    public bool IsRelative => _pathText[0] != DirectorySeparatorChar;

    public bool IsAbsolute => _pathText[0] == DirectorySeparatorChar;

    /// <summary>返回当前路径是否有效
    /// </summary>
    public bool IsValid => _pathText != null;

    /// <summary>获取当前路径是否有父级路径
    /// </summary>
    public bool HasParent => _pathText.IndexOf(DirectorySeparatorChar) is var i && i >= 0 && i != _pathText.Length - 1;

    /// <summary>返回指定的路径是否为当前路径的子路径.
    /// </summary>
    public bool IsAncestorOf(VPath path)
    {
      // The ancestor must be a directory, whose trailing separator keeps '/a/' from matching
      // '/ab/x'; the strict length check excludes the path itself.
      return IsDirectory && PathText.Length < path.PathText.Length && path.PathText.StartsWith(PathText, StringComparison.Ordinal);
    }

    public bool IsDescendantOf(VPath path)
    {
      return path.IsAncestorOf(this);
    }

    /// <summary>返回当前路径的父级路径.
    /// </summary>
    public VPath ParentPath
    {
      get
      {
        // HasParent needs a separator before the last character, so root, 'a.txt' and 'abc/' have
        // none, while '/a.txt' has parent '/'.
        if (!HasParent) throw new InvalidOperationException("路径 \"" + PathText + "\" 没有父级路径.");

        // Strips the name plus a directory's trailing separator: for '/a/b/' two characters go,
        // leaving '/a/'.
        var removedLength = (IsDirectory ? 1 : 0) + Name.Length;

        return new VPath(PathText.Substring(0, PathText.Length - removedLength));
      }
    }

    public string[] DirectorySegments
    {
      get
      {
        if (IsFile && !HasParent) return new string[0];

        // A file contributes only its parent's segments; empty entries from leading or trailing
        // separators are removed.
        var path = IsDirectory ? _pathText : ParentPath._pathText;

        return path.Split(DirectorySeparator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
      }
    }

    /// <summary>为当前路径添加相对路径, 如果当前路径不是目录则会抛出异常.
    /// 返回的路径已经被规格化.
    /// </summary>
    public VPath Append(VPath relativePath)
    {
      if (!relativePath.IsRelative) throw new ArgumentException("relativePath必须为相对路径.");
      if (IsFile) throw new InvalidOperationException("只有目录才能添加相对路径.");

      // Plain concatenation works because a directory already ends with a separator; Normalize
      // then resolves '.' and '..' segments.
      return new VPath(_pathText + relativePath._pathText).Normalize();
    }

    public VPath Append(string name, bool isFile)
    {
      if (name == null) throw new ArgumentNullException(nameof(name));
      if (name.IndexOf(DirectorySeparatorChar) >= 0) throw new ArgumentException($"name 不能包含 '{DirectorySeparatorChar}'.", nameof(name));

      if (IsFile) throw new InvalidOperationException("只有目录才能添加相对路径.");

      // '.' returns this path unchanged and '..' returns ParentPath, which throws when there is no
      // parent.
      if (name == ".")
      {
        if (isFile) throw new ArgumentException(@"""" + name + @""" 不能作为文件名称.", nameof(name));
        return this;
      }

      if (name == "..")
      {
        if (isFile) throw new ArgumentException(@"""" + name + @""" 不能作为文件名称.", nameof(name));
        return ParentPath;
      }

      // Unlike Append(VPath), this result is not normalized.
      var path = PathText + name;
      if (!isFile) path += DirectorySeparatorChar;

      return new VPath(path);
    }

    public VPath RemoveParent(VPath parent)
    {
      if (!IsDescendantOf(parent)) throw new ArgumentException("指定的路径不是当前路径的父路径.");

      // Cutting the ancestor's text, which ends with a separator, leaves a relative path:
      // '/a/b/c.txt' minus '/a/' gives 'b/c.txt'.
      return new VPath(PathText.Substring(parent.PathText.Length));
    }

    public VPath RemoveChild(VPath child)
    {
      if (!(child.IsRelative && PathText.EndsWith(child.PathText) && (PathText.Length == child.PathText.Length || PathText[PathText.Length - child.PathText.Length - 1] == DirectorySeparatorChar))) throw new ArgumentException("指定的路径不是当前路径的子路径.");

      return new VPath(PathText.Substring(0, PathText.Length - child.PathText.Length));
    }

    /// <summary>对路径内容进行规格化, 例如将"abc/./def/"转换为"abc/def/".
    /// </summary>
    public VPath Normalize()
    {
      var segments = new Stack<string>();

      foreach (var x in DirectorySegments)
      {
        if (x == ".") continue;

        if (x == "..")
        {
          // Above the start a relative path keeps its '..'; an absolute one stays at the root.
          if (segments.Count > 0 && segments.Peek() != "..") segments.Pop();
          else if (IsRelative) segments.Push(x);
          continue;
        }

        segments.Push(x);
      }

      var normalized = IsFile ? Name : "";

      // The stack enumerates newest first, so each segment is prepended: '/abc/./def/x.txt' keeps
      // abc and def, builds 'def/x.txt' then 'abc/def/x.txt', and regains its leading separator
      // below; a directory starts from an empty name and so keeps its trailing separator.
      normalized = segments.Aggregate(normalized, (current, segment) => segment + DirectorySeparator + current);

      if (IsAbsolute) normalized = DirectorySeparator + normalized;

      return new VPath(normalized);
    }

    public string GetExtension()
    {
      if (IsDirectory) throw new InvalidOperationException("当前路径不是文件路径.");

      var name = Name;
      // The extension includes its dot and starts at the last one, so 'a.tar.gz' gives '.gz'; a
      // name without a dot gives an empty string.
      var i = name.LastIndexOf('.');
      if (i < 0) return "";

      return name.Substring(i);
    }

    public string GetNameWithoutExtension()
    {
      if (IsDirectory) throw new InvalidOperationException("当前路径不是文件路径.");

      var name = Name;
      var i = name.LastIndexOf('.');
      if (i < 0) return name;

      return name.Substring(0, i);
    }

    public VPath ChangeExtension(string newExtension)
    {
      if (IsDirectory) throw new InvalidOperationException("当前路径不是文件路径.");

      var extension = newExtension;
      if (!extension.StartsWith(".")) extension = "." + extension;

      var name = GetNameWithoutExtension() + extension;

      // The segments constructor always builds a relative path, so the leading separator is
      // restored for absolute paths: '/a/b.txt' with 'md' gives 'a/b.md', then '/a/b.md'.
      var changed = new VPath(DirectorySegments.Concat(new[] { name }), true);
      return IsAbsolute ? new VPath(DirectorySeparator + changed.PathText) : changed;
    }

    #region Equalable

    public bool Equals(VPath other)
    {
      // Exact and ordinal, so 'A/b' differs from 'a/b' and the file '/a' differs from the
      // directory '/a/'; CompareTo uses the same ordinal ordering.
      return PathText.Equals(other.PathText, StringComparison.Ordinal);
    }

    public override bool Equals(object obj)
    {
      return obj is VPath && Equals((VPath)obj);
    }

    public override int GetHashCode()
    {
      return _pathText.GetHashCode();
    }

    public static bool operator ==(VPath a, VPath b)
    {
      return a.Equals(b);
    }

    public static bool operator !=(VPath a, VPath b)
    {
      return !a.Equals(b);
    }
    #endregion

    #region Comparable

    public int CompareTo(VPath other)
    {
      return string.CompareOrdinal(PathText, other.PathText);
    }
    #endregion

    #region Stringable

    public override string ToString()
    {
      return _pathText;
    }

    #endregion
  }
}
