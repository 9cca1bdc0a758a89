/*
 * Drops invalid file-name characters by splitting on them, so "a/b" gives "ab".
 */
using System;
using System.IO;

namespace Smdn.IO {
  public static class PathUtils {
    public static string RemoveInvalidFileNameChars(string name)
    {
      return String.Concat(name.Split(Path.GetInvalidFileNameChars()));
    }
  }
}
