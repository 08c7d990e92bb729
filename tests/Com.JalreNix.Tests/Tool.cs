/*
 * Starts a built program with dotnet from the test output folder, can write text to its standard
 * input, and returns its exit code together with its stdout and stderr joined.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Com.JalreNix.Tests
{
    /// <summary>Runs one of the built programs (copied beside the tests) and returns its exit code and output.</summary>
    internal static class Tool
    {
        internal static int Run(string program, string workDir, out string output, params string[] args) => RunWithInput(program, workDir, null, out output, args);

        internal static int RunWithInput(string program, string workDir, string stdin, out string output, params string[] args)
        {
            // Standard input is redirected only when there is input to send; otherwise the child
            // does not get a redirected stdin.
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = stdin != null };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using (var p = Process.Start(psi))
            {
                if (stdin != null)
                {
                    p.StandardInput.Write(stdin);
                    // Closing the stream ends the child's input, so a program that reads stdin to
                    // the end can go on.
                    p.StandardInput.Close();
                }
                // Stderr is read in the background while stdout is read to the end, so a full
                // stderr pipe cannot block the child while the parent is waiting on stdout.
                var err = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd() + err.Result;
                p.WaitForExit();
                // The sbyte cast keeps only the low byte as a signed value, so exit codes 128 to
                // 255 become negative; for example, 255 becomes -1.
                return (sbyte)p.ExitCode;
            }
        }
    }
}
