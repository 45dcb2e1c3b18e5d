// Stand-in for the CS-Script library (CSScriptLib), which is not served for net48: only the
// members that SyncManager calls. It really compiles the script file, with Mono's C# compiler
// through CodeDom, and returns an instance of the script's class.
using Microsoft.CSharp;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CSScriptLib
{
    public class Evaluator
    {
        /// <summary>
        /// The referenced assembly files, one per file name.
        /// </summary>
        private readonly Dictionary<string, string> _references = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Evaluator ReferenceAssembly(Assembly assembly)
        {
            return ReferenceAssembly(assembly.Location);
        }

        public Evaluator ReferenceAssembly(string assemblyFile)
        {
            if (!string.IsNullOrEmpty(assemblyFile))
            {
                _references[System.IO.Path.GetFileName(assemblyFile)] = assemblyFile;
            }
            return this;
        }

        /// <summary>
        /// References the loaded assembly that holds types of the namespace, loading the assembly
        /// named like the namespace or one of its parents when none is loaded.
        /// </summary>
        public Evaluator ReferenceAssemblyByNamespace(string ns)
        {
            var assembly = LoadedAssemblies().FirstOrDefault(a => ExportedTypes(a).Any(t => t.Namespace == ns));
            for (var name = ns; assembly == null && !string.IsNullOrEmpty(name); name = name.Contains('.') ? name.Substring(0, name.LastIndexOf('.')) : null)
            {
                try
                {
                    assembly = Assembly.Load(name);
                }
                catch (Exception)
                {
                }
            }
            if (assembly == null)
            {
                throw new ArgumentException("No assembly found for namespace " + ns);
            }
            return ReferenceAssembly(assembly);
        }

        public Evaluator ReferenceDomainAssemblies()
        {
            foreach (var assembly in LoadedAssemblies())
            {
                ReferenceAssembly(assembly);
            }
            return this;
        }

        /// <summary>
        /// Compiles the script file and returns a new instance of its first class. Compile errors
        /// are thrown with their text.
        /// </summary>
        public object LoadFile(string scriptFile)
        {
            var parameters = new CompilerParameters(_references.Values.ToArray()) { GenerateInMemory = true };
            using (var provider = new CSharpCodeProvider())
            {
                var results = provider.CompileAssemblyFromFile(parameters, scriptFile);
                if (results.Errors.HasErrors)
                {
                    throw new InvalidOperationException("Script compile error => " + string.Join(Environment.NewLine,
                        results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ToString())));
                }

                var type = results.CompiledAssembly.GetTypes().First(t => t.IsClass && !t.IsAbstract && !t.IsNested);
                return Activator.CreateInstance(type);
            }
        }

        private static IEnumerable<Assembly> LoadedAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location));
        }

        private static Type[] ExportedTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetExportedTypes();
            }
            catch (Exception)
            {
                return Type.EmptyTypes;
            }
        }
    }
}
