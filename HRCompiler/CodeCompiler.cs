/*
 * Compiles one C# source file into an assembly on disk with the CodeDom C# provider, prints the
 * compiler's output lines to the console, and reports success as a bool. Both paths come from the
 * constructor or the properties and are read only when Compile runs.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
namespace HRCompiler
{
    class CodeCompiler : IDisposable
    {
        public CodeCompiler(string FilePath, string OutputPath)
        {
            this.FilePath = FilePath;
            this.OutputPath = OutputPath;
        }

        public bool Compile()
        {
            // A missing source file returns false with nothing printed.
            if (File.Exists(FilePath))
            {
                using (CodeDomProvider provider = CodeDomProvider.CreateProvider("CSharp"))
                {
                    CompilerParameters parameters = new CompilerParameters()
                    {
                        GenerateInMemory = false,
                        OutputAssembly = Path.Combine(Path.GetDirectoryName(OutputPath), Path.GetFileName(OutputPath))
                    };
                    // The compiled source may use types from these two assemblies, which are named
                    // by file name alone.
                    parameters.ReferencedAssemblies.Add("HREngine.dll");
                    parameters.ReferencedAssemblies.Add("System.Core.dll");
                    CompilerResults res = provider.CompileAssemblyFromSource(parameters, File.ReadAllText(FilePath));
                    foreach (var output in res.Output)
                        Console.WriteLine(output);

                    // Warnings alone do not make HasErrors true, so they still return true.
                    return !res.Errors.HasErrors;
                }
            }
            else return false;
        }
        /// <summary>
        /// Nothing is held between calls, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
        public string FilePath { get; set; }
        public string OutputPath { get; set; }
    }
}
