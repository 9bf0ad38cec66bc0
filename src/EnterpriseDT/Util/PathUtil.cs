using System;

namespace EnterpriseDT.Util
{
    /// <summary>
    /// Operations on '/'-separated (remote) paths.
    /// </summary>
    public class PathUtil
    {
        public const char Separator = '/';

        public static bool IsAbsolute(string path)
        {
            return path != null && path.StartsWith("/");
        }

        /// <summary>
        /// Joins two paths with one separator; an absolute second path is returned as it is.
        /// </summary>
        public static string Combine(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1))
                return path2;
            if (string.IsNullOrEmpty(path2))
                return path1;
            if (IsAbsolute(path2))
                return path2;
            return path1.TrimEnd(Separator) + Separator + path2;
        }

        /// <summary>
        /// The last part of the path ("c" for "/a/b/c" or "/a/b/c/").
        /// </summary>
        public static string GetFileName(string path)
        {
            if (path == null)
                return null;
            string trimmed = path.Length > 1 ? path.TrimEnd(Separator) : path;
            int i = trimmed.LastIndexOf(Separator);
            return i < 0 ? trimmed : trimmed.Substring(i + 1);
        }

        /// <summary>
        /// The folder part of the path ("/a/b" for "/a/b/c", "/" for "/a", "" for "a").
        /// </summary>
        public static string GetFolderPath(string path)
        {
            if (path == null)
                return null;
            string trimmed = path.Length > 1 ? path.TrimEnd(Separator) : path;
            int i = trimmed.LastIndexOf(Separator);
            if (i < 0)
                return "";
            return i == 0 ? "/" : trimmed.Substring(0, i);
        }
    }
}
