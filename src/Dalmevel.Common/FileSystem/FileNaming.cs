using System;
using System.Linq;
using Dalmevel.Utilities.System_Dependency;

namespace Dalmevel.FileSystem
{
    /// <summary>
    /// Makes file names and temporary paths.
    /// </summary>
    public class FileNaming
    {
        public PathWrapper Path { get; } = new PathWrapper();

        /// <summary>
        /// A new folder path under the temp folder.
        /// </summary>
        public string GetRandomTempPath()
        {
            return System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
        }

        /// <summary>
        /// Replaces each invalid character, and cuts a longer name to the maximum, keeping its extension.
        /// </summary>
        public string ConvertToValidFileName(string name, char[] invalidCharacters, char replacement, int maximumLength)
        {
            string validName = new string(name.Select(c => invalidCharacters.Contains(c) ? replacement : c).ToArray());
            if (validName.Length > maximumLength)
            {
                string extension = System.IO.Path.GetExtension(validName);
                validName = validName.Substring(0, maximumLength - extension.Length) + extension;
            }

            return validName;
        }

        /// <summary>
        /// The name itself when no existing name equals it (case aside), else the first free of
        /// name(1).ext, name(2).ext, ...
        /// </summary>
        public string GetNextUniqueFileName(string fileName, string[] existingFileNames)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(fileName);
            string extension = System.IO.Path.GetExtension(fileName);
            string candidate = fileName;
            for (int i = 1; existingFileNames.Contains(candidate, StringComparer.OrdinalIgnoreCase); i++)
            {
                candidate = $"{name}({i}){extension}";
            }

            return candidate;
        }
    }
}
