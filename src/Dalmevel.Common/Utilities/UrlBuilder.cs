using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dalmevel.Utilities
{
    /// <summary>
    /// Splits and joins the paths and URLs of a data store.
    /// </summary>
    public static class UrlBuilder
    {
        /// <summary>
        /// Splits library/sub/folders/file (\ or /, a leading drive dropped) into its library, the
        /// subfolders joined by / and the file. A file name alone leaves library and subfolders empty.
        /// </summary>
        public static void SplitRelativePath(string relativePath, out string library, out string subfolders, out string file)
        {
            var parts = relativePath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (parts.Count > 0 && Regex.IsMatch(parts[0], "^[A-Za-z]:$"))
            {
                parts.RemoveAt(0);
            }

            file = parts.LastOrDefault() ?? string.Empty;
            library = parts.Count > 1 ? parts[0] : string.Empty;
            subfolders = parts.Count > 2 ? String.Join("/", parts.Skip(1).Take(parts.Count - 2)) : string.Empty;
        }

        /// <summary>
        /// Joins the parts with one / between them, keeping a leading / and a scheme's //.
        /// </summary>
        public static string Combine(params string[] parts)
        {
            string result = parts[0].TrimEnd('/');
            foreach (string part in parts.Skip(1).Where(p => !String.IsNullOrEmpty(p.Trim('/'))))
            {
                result += "/" + part.Trim('/');
            }

            return result.Length == 0 ? "/" : result;
        }
    }
}
