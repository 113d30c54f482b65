/*
 * Runs the built RewriteMe and MonoCecilExperiments programs under mono as child processes and
 * checks their exit codes, output and the files they leave. All paths come from a repository root
 * found by walking up from the test's base directory. One test deletes earlier outputs, runs the
 * rewriter, inspects Rewritten.exe with Mono.Cecil and then runs it. Another builds a temporary
 * copy of the folder layout in which RewriteMe.exe is really InjectMe.dll, and expects the
 * rewriter to fail without writing Rewritten.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using Mono.Cecil;
using Xunit;

namespace MonoCecilExperiments.Tests
{
    // One class, so that xunit never runs these programs at the same time.
    public class ProgramsTests
    {
        // The test's own output lies in <root>/tests/MonoCecilExperiments.Tests/bin/Debug.
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        private static readonly string RewriteMeFolder = Path.Combine(Root, "RewriteMe", "bin", "Debug");
        private static readonly string Experiments = Path.Combine(Root, "MonoCecilExperiments", "bin", "Debug", "MonoCecilExperiments.exe");

        /// <summary>
        /// Program is resolved against folder, the working directory, and the result is stdout
        /// followed by stderr.
        /// </summary>
        private static (int ExitCode, string Output) RunMono(string folder, string program)
        {
            var start = new ProcessStartInfo("mono", program)
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Only the child's environment gets this variable; the test process's own environment
            // is left as it is.
            start.Environment["MONO_IOMAP"] = "all";
            using var process = Process.Start(start);
            // Closing stdin means a child that reads input gets end of stream and cannot wait
            // forever.
            process.StandardInput.Close();
            // Stderr is drained in the background while stdout is read, so neither pipe can fill
            // and block the child.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        [Fact]
        public void RewriteMePrintsItsBaseClassName()
        {
            var (exitCode, output) = RunMono(RewriteMeFolder, "RewriteMe.exe");

            Assert.Equal(0, exitCode);
            Assert.Contains("BaseClassReplaced", output);
        }

        [Fact]
        public void MonoCecilExperimentsWritesRewrittenExe()
        {
            var rewritten = Path.Combine(RewriteMeFolder, "Rewritten.exe");
            var injectMe = Path.Combine(RewriteMeFolder, "InjectMe.dll");
            // Deleting first makes the later checks depend on files written by this run;
            // File.Delete does not throw when the file is absent.
            File.Delete(rewritten);
            File.Delete(injectMe);

            var (exitCode, output) = RunMono(Path.GetDirectoryName(Experiments), "MonoCecilExperiments.exe");

            Assert.Equal(0, exitCode);
            Assert.Contains("Rewritten.exe created.", output);
            Assert.True(File.Exists(injectMe));
            // The assembly is disposed before Rewritten.exe is run.
            using (var after = AssemblyDefinition.ReadAssembly(rewritten))
            {
                var type = after.MainModule.GetType("RewriteMe.ReplaceMyBaseClass");
                Assert.Equal("InjectMe.BaseClassReplaced", type.BaseType.FullName);
                Assert.Single(type.Fields, f => f.Name == "InjectedInt32" && f.FieldType.FullName == "System.Int32" && f.IsPublic);
            }
            var (rewrittenExitCode, rewrittenOutput) = RunMono(RewriteMeFolder, "Rewritten.exe");
            Assert.Equal(0, rewrittenExitCode);
            Assert.Contains("BaseClassReplaced", rewrittenOutput);
        }

        [Fact]
        public void MonoCecilExperimentsStopsWhenTheTypeIsMissing()
        {
            var tree = Directory.CreateTempSubdirectory().FullName;
            try
            {
                var injectMe = Path.Combine(Root, "InjectMe", "bin", "Debug", "InjectMe.dll");
                var rewriteMeFolder = Directory.CreateDirectory(Path.Combine(tree, "RewriteMe", "bin", "Debug")).FullName;
                // RewriteMe.exe here is a copy of InjectMe.dll, so it has no
                // RewriteMe.ReplaceMyBaseClass type.
                File.Copy(injectMe, Path.Combine(rewriteMeFolder, "RewriteMe.exe"));
                File.Copy(injectMe, Path.Combine(Directory.CreateDirectory(Path.Combine(tree, "InjectMe", "bin", "Debug")).FullName, "InjectMe.dll"));
                var folder = Directory.CreateDirectory(Path.Combine(tree, "MonoCecilExperiments", "bin", "Debug")).FullName;

                // The real executable is started with its working directory inside the temporary
                // tree.
                var (exitCode, output) = RunMono(folder, Experiments);

                Assert.NotEqual(0, exitCode);
                Assert.Contains("Type 'RewriteMe.ReplaceMyBaseClass' not found.", output);
                Assert.False(File.Exists(Path.Combine(rewriteMeFolder, "Rewritten.exe")));
            }
            finally
            {
                // The recursive delete runs even when an assertion fails.
                Directory.Delete(tree, true);
            }
        }
    }
}
