/*
 * Launches the Python stub script with python3 as a child process for one test, reads the port it
 * announces on its first output line, then gathers every later output line on a background thread.
 * Tests drive the stub by writing commands to its standard input with Send and read its "RX" lines
 * with Received, while the static Published and Wait_until helpers listen on Manager.Server_event
 * and poll conditions. Tests in the assembly run one at a time, so listeners on that static event
 * see only one test's events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests
{
    /// <summary> A device stand-in of stubs/devices.py, run for one test </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Found once when the type initializes, by walking up from the base directory until a
        /// folder holds stubs/devices.py; if no ancestor does, the search ends in an exception.
        /// </summary>
        public static readonly string Root = Find_root();
        readonly Process process;
        /// <summary>
        /// Written by the reader thread and read by Received, so both lock on the list itself.
        /// </summary>
        readonly List<string> lines = new List<string>();
        public readonly string Port;

        public StandIn(string arguments)
        {
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3", Path.Combine(Root, "stubs", "devices.py") + " " + arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            // Blocks until the stub prints its first line; if it exits first, ready is null and
            // the assertion fails. "READY X" yields Port "X", the text after the six-character
            // prefix.
            string ready = process.StandardOutput.ReadLine();
            Assert.StartsWith("READY ", ready);
            Port = ready.Substring(6);
            // Runs until the stub closes standard output, when ReadLine returns null; as a
            // background thread it never keeps the test process alive.
            new Thread(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    lock (lines) lines.Add(line);
            }) { IsBackground = true }.Start();
        }

        static string Find_root()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(directory, "stubs", "devices.py")))
                directory = Path.GetDirectoryName(directory.TrimEnd('/'));
            return directory;
        }

        public void Send(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            // The pause gives the stub time to act on the command; nothing confirms that it did.
            Thread.Sleep(100);
        }

        /// <summary> The frames received, as "RX id parameter_id value parameters" </summary>
        public List<string> Received(int message_id)
        {
            // The trailing space keeps id 1 from matching a line like "RX 12 ...".
            lock (lines) return lines.Where(l => l.StartsWith("RX " + message_id + " ")).ToList();
        }

        /// <summary> The events of type T published while the action runs and, with awaited, until one of them fits it </summary>
        public static List<T> Published<T>(Action action, Func<T, bool> awaited = null)
        {
            List<T> events = new List<T>();
            // Events may arrive on other threads, so every access to events is locked.
            Action<object> listener = e => { if (e is T published) lock (events) events.Add(published); };
            Manager.Server_event += listener;
            try
            {
                action();
                // Waits up to 15 s for a fitting event; a failed assertion still detaches the
                // listener in finally.
                if (awaited != null)
                    Assert.True(Wait_until(() => { lock (events) return events.Any(awaited); }, 15000));
            }
            finally
            {
                Manager.Server_event -= listener;
            }
            return events;
        }

        public static bool Wait_until(Func<bool> condition, int milliseconds = 5000)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Polls every 20 ms and returns true as soon as the condition holds, false once more
            // than the given milliseconds have passed.
            while (!condition())
            {
                if (stopwatch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            // Asks the stub to quit, which also waits 100 ms in Send, then kills it if it is still
            // running after 2 s.
            if (!process.HasExited)
            {
                Send("quit");
                if (!process.WaitForExit(2000))
                    process.Kill();
            }
        }
    }
}
