using System;
using System.IO;
using System.Reflection;

namespace Raldanor.Common
{
    /// <summary>
    /// Helpers shared by every Raldanor library.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// The folder of the assembly, ending with a directory separator, so a file name can be
        /// appended directly. A null assembly gives the application's base folder.
        /// </summary>
        public static string GetAssemblyPath(Assembly assembly)
        {
            string folder = assembly == null ? AppDomain.CurrentDomain.BaseDirectory : Path.GetDirectoryName(assembly.Location);

            return folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
    }
}
