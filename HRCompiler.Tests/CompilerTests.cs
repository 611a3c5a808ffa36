/*
 * Tests that run HRCompiler.exe as a separate mono process in a fresh temporary folder, then check
 * its exit code, its standard output and whether the output assembly was written. Each test
 * instance gets its own folder. The constructor fills it and Dispose deletes it with everything in
 * it. Run writes Source.cs there and passes the output path relative to that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Xunit;

namespace HRCompiler.Tests
{
    public class CompilerTests : IDisposable
    {
        // A folder that holds HREngine.dll and an out/ folder, as a user's working folder does.
        private readonly string m_strFolder = Directory.CreateTempSubdirectory().FullName;

        public CompilerTests()
        {
            // File.Copy throws if HREngine.dll is missing from the test's base directory, so setup
            // fails before any test runs.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "HREngine.dll"), Path.Combine(m_strFolder, "HREngine.dll"));
            Directory.CreateDirectory(Path.Combine(m_strFolder, "out"));
        }

        public void Dispose()
        {
            Directory.Delete(m_strFolder, true);
        }

        // Writes the source, runs `mono HRCompiler.exe <source> <output>` and returns its exit code
        // and output, without the byte-order mark that Mono writes first.
        private (int Exit, string Output) Run(string source, string output)
        {
            // A null source writes nothing, so the compiler is given a Source.cs that does not
            // exist.
            if (source != null)
                File.WriteAllText(Path.Combine(m_strFolder, "Source.cs"), source);
            ProcessStartInfo info = new ProcessStartInfo("mono")
            {
                WorkingDirectory = m_strFolder,
                RedirectStandardOutput = true,
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "HRCompiler.exe"), "Source.cs", output }
            };
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // redirected pipe.
                string text = process.StandardOutput.ReadToEnd().TrimStart('\uFEFF');
                process.WaitForExit();
                return (process.ExitCode, text);
            }
        }

        [Fact]
        public void CompilesSourceIntoAssembly()
        {
            // Sum comes from System.Linq, so this build succeeds only if that extension method
            // resolves.
            var result = Run("using System.Linq;\npublic class Scores { public static int Total(int[] s) { return s.Sum(); } }\npublic class Player { }\n", "out/Game.dll");

            Assert.Equal(0, result.Exit);
            using (PEReader reader = new PEReader(File.OpenRead(Path.Combine(m_strFolder, "out", "Game.dll"))))
            {
                MetadataReader metadata = reader.GetMetadataReader();
                // Reads type names from the written file's metadata without loading the assembly.
                var types = metadata.TypeDefinitions.Select(t => metadata.GetString(metadata.GetTypeDefinition(t).Name));
                Assert.Contains("Scores", types);
                Assert.Contains("Player", types);
            }
        }

        [Fact]
        public void WarningAloneSucceeds()
        {
            // An unused private field raises warning CS0169, which must not fail the build.
            var result = Run("public class Unused { private int m_nValue; }\n", "out/Warning.dll");

            Assert.Equal(0, result.Exit);
            Assert.Contains("warning CS0169", result.Output);
            Assert.True(File.Exists(Path.Combine(m_strFolder, "out", "Warning.dll")));
        }

        [Fact]
        public void SyntaxErrorFailsWithErrorLine()
        {
            var result = Run("public class Broken { int }\n", "out/Broken.dll");

            Assert.Equal(1, result.Exit);
            Assert.Contains("error CS", result.Output);
            // A failed build must leave no output file behind.
            Assert.False(File.Exists(Path.Combine(m_strFolder, "out", "Broken.dll")));
        }

        [Fact]
        public void MissingSourceFailsSilently()
        {
            var result = Run(null, "out/Missing.dll");

            Assert.Equal(1, result.Exit);
            Assert.Equal("", result.Output);
        }
    }
}
