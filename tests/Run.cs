/*
 * Starts a program and feeds it one optional line of input. It collects standard output and error
 * and returns them with the exit code once the program ends. Built resolves file names beside the
 * test assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace FendaLor.Tests
{
    /// <summary>
    /// One finished run of a program with standard input, output and error redirected; a .exe
    /// runs under mono where not on Windows.
    /// </summary>
    public sealed class Run
    {
        public int Exit;
        public string Output, Error;

        public static Run Process(string file, string arguments, string input, IDictionary<string, string> environment = null)
        {
            bool mono = file.EndsWith(".exe") && Environment.OSVersion.Platform == PlatformID.Unix;
            var info = new ProcessStartInfo(mono ? "mono" : file, mono ? "\"" + file + "\" " + arguments : arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // Listed variables override inherited ones; every other variable of the test process
            // passes through unchanged.
            if (environment != null) foreach (var pair in environment) info.EnvironmentVariables[pair.Key] = pair.Value;
            using (var process = System.Diagnostics.Process.Start(info))
            {
                // Standard error is drained asynchronously while standard output is read
                // synchronously, so a child that fills one pipe cannot stall the read of the
                // other.
                var error = process.StandardError.ReadToEndAsync();
                // Input goes in as one newline-terminated line. Closing standard input then gives
                // the child end of input.
                if (input != null) process.StandardInput.WriteLine(input);
                process.StandardInput.Close();
                var run = new Run { Output = process.StandardOutput.ReadToEnd(), Error = error.Result };
                process.WaitForExit();
                run.Exit = process.ExitCode;
                return run;
            }
        }

        public static string Built(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }
    }
}
