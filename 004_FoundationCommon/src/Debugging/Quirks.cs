using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Foundation.Common.Debugging
{
    /// <summary>
    /// Debug overrides ("quirks") read from the file Quirks.json beside the program. Its top-level values are
    /// the properties of <see cref="Instance"/>, and each nested object is the named container of the same name.
    /// </summary>
    public static class Quirks
    {
        private const string FileName = "Quirks.json";

        /// <summary>
        /// The root container. The file is read at each lookup, so a changed file counts from the next lookup on,
        /// and a missing file means no overrides.
        /// </summary>
        public static QuirkContainer Instance { get; } = new QuirkContainer(Load);

        private static JObject Load()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : null;
        }
    }
}
