using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EmberRail.Tests
{
    /// <summary>Runs the start (the built player) as a user does: flags on the command line, commands
    /// on standard input, with HOME pointed at a folder of the test's own so PlayerPrefs start empty.</summary>
    public sealed class Start
    {
        public string Home { get; } = Directory.CreateTempSubdirectory("ember-home-").FullName;
        public string Output { get; private set; } = "";
        public string Errors { get; private set; } = "";
        public int ExitCode { get; private set; }

        public Start Run(string input, params string[] flags)
        {
            string player = Path.Combine(AppContext.BaseDirectory, "EmberRail.dll");
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Home };
            info.ArgumentList.Add(player);
            foreach (string flag in flags) info.ArgumentList.Add(flag);
            info.Environment["HOME"] = Home;
            using Process process = Process.Start(info);
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            if (!process.WaitForExit(300_000)) { process.Kill(true); throw new TimeoutException("The start did not end: " + string.Join(" ", flags)); }
            Output = output.Result; Errors = errors.Result; ExitCode = process.ExitCode;
            return this;
        }
    }
}
