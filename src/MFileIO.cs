using System.IO;

namespace Caldavo
{
    public static class MFileIO
    {
        /// <summary>
        /// Writes data to the file filename in the folder path.
        /// </summary>
        public static void ExportStringData(string filename, string data, string path)
        {
            File.WriteAllText(Path.Combine(path, filename), data);
        }
    }
}
