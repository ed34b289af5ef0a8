using System;
using System.IO;

namespace Dalmevel.FileSystem
{
    /// <summary>
    /// Keeps files in a temporary folder that is deleted on Dispose.
    /// </summary>
    public class TemporaryFileManager : IDisposable
    {
        private string folder;

        public void Initialize(string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Writes the stream to the file name in the folder and returns its path.
        /// </summary>
        public string AddFile(Stream stream, string fileName)
        {
            string path = Path.Combine(folder, fileName);
            using (FileStream fileStream = File.Create(path))
            {
                stream.CopyTo(fileStream);
            }

            return path;
        }

        public void Dispose()
        {
            if (folder != null && Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
