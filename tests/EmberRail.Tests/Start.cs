using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EmberRail.Tests
{
    /// <summary>Runs the start (the built player) as a user does: flags on the command line, commands
    /// on standard input, with HOME and the working folder in a folder of the test's own, so saved
    /// settings start empty unless a test starts again in the same home.</summary>
    public sealed class Start : IDisposable
    {
        public sealed record Item(string Kind, float X, float Y, float Width, float Height, bool Enabled, string Text)
        {
            public float CenterX => X + Width / 2f;
            public float CenterY => Y + Height / 2f;
        }

        readonly Process process;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        readonly StringBuilder output = new StringBuilder(), errors = new StringBuilder();

        public string Home { get; }
        public string Output { get { lock (output) return output.ToString(); } }
        public string Errors { get { lock (errors) return errors.ToString(); } }
        public int ExitCode => process.ExitCode;

        public Start(string home = null, params string[] flags)
        {
            Home = home ?? Directory.CreateTempSubdirectory("ember-home-").FullName;
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Home };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "EmberRail.dll"));
            foreach (string flag in flags) info.ArgumentList.Add(flag);
            info.Environment["HOME"] = Home;
            info.StandardOutputEncoding = info.StandardErrorEncoding = Encoding.UTF8;
            process = new Process { StartInfo = info };
            process.OutputDataReceived += (_, e) => { if (e.Data == null) { lines.CompleteAdding(); return; } lock (output) output.AppendLine(e.Data); lines.Add(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>Runs the start with these flags and this whole input, and waits for it to end.</summary>
        public static Start Run(string input, params string[] flags)
        {
            var start = new Start(null, flags);
            start.Send(input);
            return start.End();
        }

        public Start Send(string commands) { process.StandardInput.Write(commands.EndsWith("\n") || commands.Length == 0 ? commands : commands + "\n"); process.StandardInput.Flush(); return this; }

        /// <summary>Closes the input and waits for the start to quit.</summary>
        public Start End(int seconds = 600)
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(seconds * 1000)) { process.Kill(true); throw new TimeoutException("The start did not end.\n" + Tail()); }
            process.WaitForExit();
            return this;
        }

        public string Tail() { string o = Output, e = Errors; return o.Substring(Math.Max(0, o.Length - 3000)) + "\n--- stderr ---\n" + e.Substring(Math.Max(0, e.Length - 3000)); }

        /// <summary>What the last frame drew, read with the `screen` command.</summary>
        public List<Item> Screen()
        {
            Send("screen");
            var items = new List<Item>();
            var pattern = new Regex("^(label|button) (-?[0-9.]+) (-?[0-9.]+) ([0-9.]+) ([0-9.]+)( disabled)? \"(.*)\"$");
            while (true)
            {
                if (!lines.TryTake(out string line, TimeSpan.FromSeconds(120))) throw new TimeoutException("No screen.\n" + Tail());
                if (line == "end screen") return items;
                Match m = pattern.Match(line);
                if (!m.Success) continue;
                float F(int g) => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
                items.Add(new Item(m.Groups[1].Value, F(2), F(3), F(4), F(5), !m.Groups[6].Success, m.Groups[7].Value));
            }
        }

        /// <summary>The drawn text that contains these words (the HUD writes a button's text as a label over its hit area).</summary>
        public Item Find(string text) => Screen().LastOrDefault(i => i.Text.Contains(text));

        /// <summary>Clicks the middle of the drawn text, as a player clicks a button.</summary>
        public Start Click(string text, int button = 0)
        {
            Item item = Find(text);
            Assert.True(item != null, "Nothing on the screen reads \"" + text + "\".\n" + Tail());
            return Send(string.Format(CultureInfo.InvariantCulture, "click {0:0} {1:0} {2}", item.CenterX, item.CenterY, button));
        }

        public void Dispose() { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } process.Dispose(); }
    }
}
