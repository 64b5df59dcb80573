using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The focus test runs a window manager on the shared display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalleRix
{
    /// <summary>
    /// The program as the README starts it, on this run's display with the stand-ins first on PATH:
    /// its standard input and output are the page, the addresses on its standard error the browser.
    /// </summary>
    sealed class Diary : IDisposable
    {
        /// <summary>
        /// Four folders above the test output folder, which holds the built program, lies the
        /// repository's stubs folder.
        /// </summary>
        internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        readonly Process process;
        /// <summary>
        /// Filled by the asynchronous readers: page from standard output, browser from standard
        /// error, one line per item.
        /// </summary>
        readonly BlockingCollection<string> page = new BlockingCollection<string>();
        readonly BlockingCollection<string> browser = new BlockingCollection<string>();
        internal readonly string Home;

        internal Diary(string home = null, string microphone = null, string google = null)
        {
            // A given home is reused, which lets a second run see the data the first run saved.
            Home = home ?? NewHome();
            var start = new ProcessStartInfo("mono", "MyJournalDiary.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // A fresh HOME and no XDG_DATA_HOME make the program keep its data under
            // Home/.local/share, the folder Profile names.
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            start.EnvironmentVariables["PATH"] = Stubs + ":" + start.EnvironmentVariables["PATH"];
            // An inherited microphone value is dropped, so a test that passes none gets the
            // no-device case.
            start.EnvironmentVariables.Remove("DIARY_MICROPHONE");
            if (microphone != null) { start.EnvironmentVariables["DIARY_MICROPHONE"] = microphone; }
            if (google != null) { start.EnvironmentVariables["DIARY_GOOGLE_ENDPOINT"] = google; }
            process = Process.Start(start);
            process.OutputDataReceived += (sender, args) => { if (args.Data != null) { page.Add(args.Data); } };
            process.ErrorDataReceived += (sender, args) => { if (args.Data != null) { browser.Add(args.Data); } };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The start page's load line must be the first output, so later reads begin after
            // startup.
            Assert.Equal("200 OK https://selnelia.invalid/index.html", Next());
        }

        internal static string NewHome()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "diary-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        internal static string Profile(string home) { return Path.Combine(home, ".local/share/SelneliaWebView2"); }

        internal string Profile() { return Profile(Home); }

        internal void Send(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        internal string Next()
        {
            string line;
            Assert.True(page.TryTake(out line, 30000), "The page got nothing.");
            return line;
        }

        internal string Ask(string message)
        {
            Send(message);
            return Next();
        }

        /// <summary>What the page gets up to and with the wanted line.</summary>
        internal List<string> Until(string wanted)
        {
            var lines = new List<string> { Next() };
            // Loops until the wanted line arrives; if it never comes, Next fails the test after 30
            // seconds of silence.
            while (lines[lines.Count - 1] != wanted) { lines.Add(Next()); }
            return lines;
        }

        /// <summary>What the page gets within the given time.</summary>
        internal List<string> During(int milliseconds)
        {
            var lines = new List<string>();
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            string line;
            // The wait shrinks as time passes and never goes below zero: with 1000 ms asked and
            // 700 spent, the next take waits 300 ms.
            while (page.TryTake(out line, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds))) { lines.Add(line); }
            return lines;
        }

        /// <summary>The addresses the browser was asked to open, in order.</summary>
        internal List<string> Opened()
        {
            // Standard error is read on another thread, so this waits two seconds for late lines
            // before draining what has arrived.
            Thread.Sleep(2000);
            var addresses = new List<string>();
            string line;
            // Only whole-line http, https or mailto addresses count; other error output is
            // dropped.
            while (browser.TryTake(out line)) { if (Regex.IsMatch(line, @"^(https?|mailto):\S+$")) { addresses.Add(line); } }
            return addresses;
        }

        internal static string Failed(string id)
        {
            return Reply(id, "null", "\"Could not complete the local operation. Check available storage and file permissions.\"");
        }

        internal static string Reply(string id, string result, string error = "null")
        {
            // Result and error are spliced in as raw JSON, so a string must come already quoted,
            // as Failed passes it.
            return "{\"id\":\"" + id + "\",\"result\":" + result + ",\"error\":" + error + "}";
        }

        internal static Process Start(string file, string arguments)
        {
            return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        }

        /// <summary>Runs a command and gives the first line it prints.</summary>
        internal static string Run(string file, string arguments)
        {
            using (var command = Start(file, arguments))
            {
                string first = command.StandardOutput.ReadLine();
                // The rest of the output is read so the command cannot block on a full pipe before
                // it exits.
                command.StandardOutput.ReadToEnd();
                command.WaitForExit();
                return first;
            }
        }

        /// <summary>Presses keys in the window with this title once it shows, as a user would.</summary>
        internal static void Press(string title, string keys)
        {
            // Waits until a visible window whose whole name matches the title appears, then takes
            // the first id printed.
            string window = Run("xdotool", "search --sync --onlyvisible --name \"^" + title + "$\"");
            Run("xdotool", "windowfocus --sync " + window);
            Run("xdotool", "key --delay 300 " + keys);
        }

        internal static void Stop(Process other)
        {
            // Kill is called only on a running process, since it throws for one that has already
            // exited; waiting follows either way.
            if (!other.HasExited) { other.Kill(); }
            other.WaitForExit();
            other.Dispose();
        }

        public void Dispose() { Stop(process); }
    }

    /// <summary>The sign-in stand-in server, on a free port of this machine.</summary>
    sealed class SignInServer : IDisposable
    {
        internal const string Account = "reader@example.com";
        readonly int port;
        Process process;

        internal SignInServer()
        {
            // Listening on port 0 lets the system pick a free port; the listener stops at once so
            // the server can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Restart();
        }

        internal string Address { get { return "http://127.0.0.1:" + port; } }

        /// <summary>Starts the server anew, so it forgets what it issued.</summary>
        internal void Restart()
        {
            if (process != null) { Diary.Stop(process); }
            // The script gets the port and the one account name the tests sign in with.
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Diary.Stubs + "/google-signin.py\" " + port + " " + Account)
            { UseShellExecute = false, RedirectStandardError = true });
            // Error output is read and discarded so the server is not held up by a full pipe.
            process.BeginErrorReadLine();
            for (int tries = 0; ; tries++)
            {
                // Ready once a connection succeeds; 50 retries 100 ms apart allow about five
                // seconds, and the next failure throws out of Restart.
                try { using (new TcpClient("127.0.0.1", port)) { return; } }
                catch (SocketException) when (tries < 50) { Thread.Sleep(100); }
            }
        }

        public void Dispose() { Diary.Stop(process); }
    }
}
