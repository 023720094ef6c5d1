/*
 * Starts the built program as a child process, either directly under dotnet or wrapped in script
 * so that it has a terminal, and gathers everything it prints into one buffer filled by a
 * background reader task. Tests feed it text through Send, then poll that buffer with WaitFor,
 * Count or Eventually, because the program answers on its own schedule. Dispose kills the whole
 * process tree, so a copy must be disposed even when its test fails.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

namespace SelvaVex.Tests
{
    /// <summary>
    /// One running copy of the built program, as a user starts it; copies that read keys run in
    /// a pseudo-terminal (util-linux script), which passes on what is sent to its input.
    /// </summary>
    sealed class Copy : IDisposable
    {
        /// <summary>
        /// The program's dll is expected beside the test assembly in the build output folder.
        /// </summary>
        private static readonly string ProgramPath = Path.Combine(AppContext.BaseDirectory, "SelvaVex.dll");

        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public Copy(bool terminal, params string[] answers)
        {
            // The script flags are -q for quiet, -f to flush output at once, -e to pass on the
            // child's exit code and -c for the command, with /dev/null as the typescript file so
            // that nothing is recorded to disk.
            var info = terminal
                ? new ProcessStartInfo("script", new[] { "-qfec", $"dotnet \"{ProgramPath}\"", "/dev/null" })
                : new ProcessStartInfo("dotnet", new[] { ProgramPath });
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            // Without a byte order mark, the first bytes the program reads are the first answer
            // itself.
            info.StandardInputEncoding = new UTF8Encoding(false);
            info.StandardOutputEncoding = new UTF8Encoding(false);
            process = Process.Start(info);
            // Read blocks until text arrives and returns 0 only at end of stream, which ends the
            // loop; the lock is needed because Output reads the buffer from the test thread at the
            // same time.
            Task.Run(() =>
            {
                var buffer = new char[4096];
                int read;
                while ((read = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (output)
                    {
                        output.Append(buffer, 0, read);
                    }
                }
            });
            // All answers are sent at once before any prompt appears; they wait in the input pipe
            // until the program reads them.
            foreach (var answer in answers)
            {
                Send(answer + "\n");
            }
        }

        public string Output
        {
            get
            {
                lock (output)
                {
                    return output.ToString();
                }
            }
        }

        public void Send(string text)
        {
            process.StandardInput.Write(text);
            // Flushing makes the text reach the program now rather than sitting in the writer's
            // buffer.
            process.StandardInput.Flush();
        }

        /// <summary>
        /// Waits until the output holds the text the given number of times.
        /// </summary>
        public void WaitFor(string text, int times = 1)
        {
            Eventually(() => Count(text) >= times, $"\"{text}\" {times}x, got:\n{Output}");
        }

        public int Count(string text)
        {
            var output = Output;
            var count = 0;
            // Matches do not overlap, because the search resumes past each match; for example,
            // "aa" is counted once in "aaa".
            for (var at = output.IndexOf(text, StringComparison.Ordinal); at >= 0; at = output.IndexOf(text, at + text.Length, StringComparison.Ordinal))
            {
                count++;
            }
            return count;
        }

        public bool Exits()
        {
            // Returns false if the program is still running after 15 seconds.
            return process.WaitForExit(15000);
        }

        public static void Eventually(Func<bool> condition, string what)
        {
            // Checks the condition every 100 ms and fails the test with the given text once 20
            // seconds have passed without it holding.
            var until = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "Not seen in time: " + what);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Killing the tree also stops the dotnet child under script, and waiting afterwards
            // makes sure no copy still holds the folder when it is deleted.
            process.Kill(true);
            process.WaitForExit();
        }
    }
}
