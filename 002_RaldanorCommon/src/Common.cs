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
            if (assembly == null)
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }

            return Path.GetDirectoryName(assembly.Location) + Path.DirectorySeparatorChar;
        }
    }
}
