// Test helper: boots a head's Main on the stand-in device in-process, with the local site served,
// types input lines and reads the device's output lines.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlviNo.Tests
{
    /// <summary>
    /// Takes over the process-wide console input and output and the DEVICE_* environment variables;
    /// the assembly attribute above keeps tests from running in parallel.
    /// </summary>
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// Host mapping shared by every session once the site process has started; it stays null
        /// until the first session is built.
        /// </summary>
        static string hosts;
        readonly Lines output = new Lines();
        readonly Input input = new Input();
        readonly Thread main;
        /// <summary>
        /// Index of the first output line not yet returned by WaitFor or Settle; it is read and
        /// moved under the lock on the output list.
        /// </summary>
        int read;

        public static string Root
        {
            get
            {
                // Walks up from the test binary folder until it finds a folder holding AlviNo.sln,
                // and returns that folder.
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "AlviNo.sln")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>Boots the head; settings are DEVICE_* values ("NETWORK", "off"), a fresh DEVICE_HOME unless given.</summary>
        public Session(Assembly head, params string[] settings)
        {
            if (hosts == null)
            {
                // Only the first session starts the site script, and it is killed when the test
                // process exits.
                var site = Process.Start(new ProcessStartInfo("python3", Path.Combine(Root, "stubs", "site", "serve.py")) { RedirectStandardOutput = true });
                AppDomain.CurrentDomain.ProcessExit += (s, e) => site.Kill();
                // The first line the script prints is read as the port, and both host names map to
                // that one local address.
                string port = site.StandardOutput.ReadLine();
                hosts = $"peldato.com.cy=http://127.0.0.1:{port},portal.example=http://127.0.0.1:{port}";
            }
            // Defaults go in first so settings can override them; settings come in name and value
            // pairs, e.g. ("NETWORK", "off") sets values["NETWORK"] to "off".
            var values = new Dictionary<string, string> { ["HOSTS"] = hosts, ["HOME"] = Directory.CreateTempSubdirectory("home-").FullName };
            for (int i = 0; i < settings.Length; i += 2)
                values[settings[i]] = settings[i + 1];
            Home = values["HOME"];
            // Names without a value get null, which removes any variable left over from an earlier
            // session.
            foreach (var name in new[] { "HOSTS", "HOME", "NETWORK", "CAMERA", "FINGERPRINT", "APPS" })
                Environment.SetEnvironmentVariable("DEVICE_" + name, values.GetValueOrDefault(name));
            // Both streams are swapped before the head starts, so its first read and write already
            // go through this session.
            Console.SetIn(input);
            Console.SetOut(output);
            // Main runs on its own thread with empty arguments, and the constructor returns
            // without waiting for it.
            main = new Thread(() => head.EntryPoint.Invoke(null, new object[] { new string[0] }));
            main.Start();
        }

        public string Home { get; }

        public void Send(params string[] lines)
        {
            foreach (var line in lines)
            {
                // Sent goes up before the line is queued, so Settle's comparison with Reads never
                // sees a line that is queued but not yet counted.
                input.Sent++;
                input.Lines.Add(line);
            }
        }

        /// <summary>Waits for the next output line that starts with the text and returns it.</summary>
        public string WaitFor(string start, int seconds = 20)
        {
            // Scans from the read position and returns the first match, moving past it; lines
            // skipped on the way are not shown again. Monitor.Wait releases the lock for up to 200
            // ms or until Write pulses, then the scan and deadline check repeat.
            var deadline = DateTime.Now.AddSeconds(seconds);
            lock (output.All)
            {
                while (true)
                {
                    for (; read < output.All.Count; read++)
                        if (output.All[read].StartsWith(start))
                            return output.All[read++];
                    if (DateTime.Now > deadline)
                        throw new TimeoutException("no '" + start + "' in:\n" + string.Join("\n", output.All));
                    Monitor.Wait(output.All, 200);
                }
            }
        }

        /// <summary>Lets the device finish what it was given and returns the output lines since the last one read.</summary>
        public List<string> Settle()
        {
            // Once the device calls ReadLine again after taking the last sent line, Reads exceeds
            // Sent; this waits up to ten seconds for that.
            SpinWait.SpinUntil(() => input.Reads > input.Sent, 10000);
            // Three empty round trips through the main thread let work already posted there run
            // before the output is collected.
            for (int round = 0; round < 3; round++)
                OnMain(() => 0);
            lock (output.All)
            {
                var lines = output.All.Skip(read).ToList();
                read = output.All.Count;
                return lines;
            }
        }

        /// <summary>Runs code on the device's main thread and gives its result.</summary>
        public T OnMain<T>(Func<T> code)
        {
            // The code runs on the main thread through Post, and its result or exception comes
            // back through the task; after ten seconds a TimeoutException is thrown.
            var result = new TaskCompletionSource<T>();
            StandIn.Phone.Post(() =>
            {
                try { result.SetResult(code()); } catch (Exception e) { result.SetException(e); }
            });
            return result.Task.Wait(10000) ? result.Task.Result : throw new TimeoutException();
        }

        /// <summary>The element of that x:Name on the current page.</summary>
        public T Find<T>(string name) where T : Element => OnMain(() => StandIn.Phone.Screen().FindByName<T>(name));

        public void Site(string method, string data)
        {
            // Single quotes in data are escaped so it stays one JavaScript string literal; method
            // is inserted as it is.
            Send("js MobileApp.invokeMethodFromJavascript('" + method + "','" + data.Replace("'", "\\'") + "')");
        }

        public void Dispose()
        {
            // After quit, Main gets up to ten seconds to end; completing the queue then makes a
            // blocked ReadLine return null.
            Send("quit");
            main.Join(10000);
            input.Lines.CompleteAdding();
        }

        class Input : TextReader
        {
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
            public int Sent, Reads;

            public override string ReadLine()
            {
                // Counts every call, including one still blocked; the take waits until a line
                // arrives, or returns null once adding is completed and the queue is empty.
                Interlocked.Increment(ref Reads);
                return Lines.TryTake(out var line, Timeout.Infinite) ? line : null;
            }
        }

        class Lines : TextWriter
        {
            public readonly List<string> All = new List<string>();
            readonly StringBuilder line = new StringBuilder();
            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                // Only '\n' ends a line, and a trailing '\r' is trimmed, so "a\r\n" gives "a";
                // text after the last newline stays buffered.
                if (value != '\n')
                {
                    line.Append(value);
                    return;
                }
                lock (All)
                {
                    All.Add(line.ToString().TrimEnd('\r'));
                    line.Clear();
                    // Wakes WaitFor so it rescans the new line.
                    Monitor.PulseAll(All);
                }
            }
        }
    }
}
