using System.IO;
using System.Text;

namespace NoQuarter.Scripting
{
    /// <summary>A content folder a player keeps things in.</summary>
    public static class ContentRoot
    {
        /// <summary>Creates <paramref name="root"/> and writes the readme into it when the file is not there yet.</summary>
        public static void EnsureReadme(string root, string fileName, string text)
        {
            Directory.CreateDirectory(root);
            string file = Path.Combine(root, fileName);
            if (!File.Exists(file)) File.WriteAllText(file, text.Replace("\r\n", "\n"), new UTF8Encoding(false));
        }
    }
}
