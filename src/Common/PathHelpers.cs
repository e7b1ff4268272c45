using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NuspecSync.Common
{
    /// <summary>
    /// Text-only path normalization: no file system and no current directory are consulted, and
    /// the separator found in the path is kept.
    /// </summary>
    public static class PathHelpers
    {
        private static readonly char[] Separators = { '/', '\\' };

        /// <summary>
        /// Puts path under basePath; a leading "~" stands for basePath itself.
        /// </summary>
        public static string Normalize(string basePath, string path)
        {
            var separator = SeparatorOf(path, SeparatorOf(basePath, Path.DirectorySeparatorChar));
            if (path.StartsWith("~"))
            {
                path = path.Substring(1);
            }

            return Normalize(basePath + separator + path, separator);
        }

        /// <summary>
        /// Collapses "." and ".." segments and doubled separators.
        /// </summary>
        public static string Normalize(string path)
        {
            return Normalize(path, SeparatorOf(path, Path.DirectorySeparatorChar));
        }

        private static string Normalize(string path, char separator)
        {
            var segments = new List<string>();
            foreach (var segment in path.Split(Separators))
            {
                if (segment == "" || segment == ".")
                {
                    continue;
                }

                if (segment == ".." && segments.Any() && segments.Last() != "..")
                {
                    segments.RemoveAt(segments.Count - 1);
                    continue;
                }

                segments.Add(segment);
            }

            var rooted = path.IndexOfAny(Separators) == 0 ? separator.ToString() : string.Empty;
            return rooted + string.Join(separator.ToString(), segments);
        }

        private static char SeparatorOf(string path, char fallback)
        {
            var index = path.IndexOfAny(Separators);
            return index < 0 ? fallback : path[index];
        }
    }
}
