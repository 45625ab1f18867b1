/*
 * Provides the external processes the tests use. Programs.Start locates a sibling project's build
 * output and runs it with mono. Server starts the SIP server program, blocks until it prints
 * "Listening", and collects its output lines under a lock while tests read them. HarnessRun runs
 * the harness to completion in a fresh temp folder and keeps its full output and exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The server stand-in takes port 5060, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TestHarnessConsole.Tests
{
    /// <summary>Starts a built program with mono, from its own output folder.</summary>
    static class Programs
    {
        // tests/bin/<Configuration>/net48, beside which each project has the same folders.
        private static readonly DirectoryInfo Output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// The path goes four Parent steps above the test output, then into the project, and reuses
        /// this build's configuration folder name with net48 beneath it.
        /// </summary>
        public static Process Start(string project, string exe, string args, string workingFolder)
        {
            var path = Path.Combine(Output.Parent.Parent.Parent.Parent.FullName, project, "bin", Output.Parent.Name, "net48", exe);
            var info = new ProcessStartInfo("mono", "\"" + path + "\" " + args)
            {
                WorkingDirectory = workingFolder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // Lets mono resolve paths without regard to case or slash direction.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            var process = Process.Start(info);
            // Closing stdin at once means any console read in the child sees end of input instead
            // of waiting.
            process.StandardInput.Close();
            return process;
        }
    }

    /// <summary>The SIP server stand-in on 127.0.0.1:5060, ended on Dispose.</summary>
    sealed class Server : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public Server(string args = "")
        {
            _process = Programs.Start("stubs/SpeechServer", "SpeechServer.exe", args, Path.GetTempPath());
            var listening = new ManualResetEventSlim();
            _process.OutputDataReceived += (sender, e) =>
            {
                // The null Data that marks end of stream is stored too; the lock is there because
                // Lines is read from the test thread.
                lock (_lines) _lines.Add(e.Data);
                if (e.Data != null && e.Data.StartsWith("Listening")) listening.Set();
            };
            _process.BeginOutputReadLine();
            // Waits up to 30 seconds; on timeout the process is killed here because the caller
            // never receives an object to dispose.
            if (!listening.Wait(30000))
            {
                Dispose();
                throw new TimeoutException("The server stand-in did not start");
            }
        }

        public string[] Lines
        {
            // Returns a copy, so callers can enumerate while more lines keep arriving.
            get { lock (_lines) return _lines.ToArray(); }
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }

    /// <summary>One run of the harness to its end, in a fresh working folder.</summary>
    class HarnessRun
    {
        public HarnessRun(string args, string script = null)
        {
            // A GUID-named folder per run keeps each run's script.xml and Results apart.
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "harness-" + Guid.NewGuid().ToString("N"))).FullName;
            if (script != null) File.WriteAllText(Path.Combine(Folder, "script.xml"), script);
            using (var process = Programs.Start("src", "TestHarnessConsole.exe", args, Folder))
            {
                // Reading stdout before waiting keeps the child from blocking on a full pipe;
                // after the 120-second limit the process is killed and its output so far is still
                // collected.
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    process.WaitForExit();
                }
                Output = output.Result;
                ExitCode = process.ExitCode;
            }
        }

        public string Folder { get; private set; }
        public string Output { get; private set; }
        public int ExitCode { get; private set; }
    }
}
