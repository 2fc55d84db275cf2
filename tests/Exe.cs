/*
 * Gives each test a fresh folder under the temp directory and runs a built program under mono. The
 * program runs in a chosen working directory with extra environment variables. Run returns the
 * exit code and the stdout text followed by the stderr text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>Runs one of the built programs under mono, as the README starts it.</summary>
    static class Exe
    {
        public static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "calvilor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A limit of -1 makes WaitForExit wait with no time limit.
        /// </summary>
        public static (int code, string output) Run(string exe, string cwd, IDictionary<string, string> env, params string[] args) => Run(exe, cwd, env, -1, args);

        /// <summary>Kills the program when it has not ended within limit_ms.</summary>
        public static (int code, string output) Run(string exe, string cwd, IDictionary<string, string> env, int limit_ms, params string[] args)
        {
            // The program's path is quoted, but the arguments are joined with single spaces and
            // are not quoted.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + string.Join(" ", args))
            {
                WorkingDirectory = cwd,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            // These entries override variables inherited from the test process; the others pass
            // through unchanged.
            foreach (var kv in env)
                info.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(info))
            {
                // Closing stdin at once gives a program that reads input an end of stream instead
                // of a wait.
                p.StandardInput.Close();
                // Both pipes are drained asynchronously before the wait, so a full pipe buffer
                // cannot stall the child.
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(limit_ms))
                    p.Kill();
                // This second wait lets a killed process finish before ExitCode and the read
                // results are used.
                p.WaitForExit();
                return (p.ExitCode, output.Result + err.Result);
            }
        }
    }
}
