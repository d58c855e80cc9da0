/*
 * Starts velbezo.exe under mono or mono-service as a separate process and checks how it is started
 * and stopped from outside. Run launches it in a chosen working folder with stdin and stdout
 * redirected. TestServer supplies the config folder and port and the probes WaitFor, Send and
 * Body. Each test writes the config without calling TestServer.Start, so only the launched process
 * serves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using static Velbezo.Tests.TestServer;

namespace Velbezo.Tests
{
    // velbezo.exe run as a process, as a user starts it.
    public class ProgramTests
    {
        /// <summary>
        /// The executable is looked up beside the test assembly, so the build has to place
        /// velbezo.exe in the test output folder.
        /// </summary>
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "velbezo.exe");

        static Process Run(string file, string arguments, string folder)
        {
            var start = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // Mono picks its console encoding from LANG, so this keeps the child's output in UTF-8
            // to match StandardOutputEncoding and the Japanese usage text checked below.
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            return Process.Start(start);
        }

        [Fact]
        public void StandaloneServesUntilEnter()
        {
            using (var server = new TestServer())
            {
                server.File("hello.txt", "hello");
                server.WriteConfig();
                // The working folder is the one holding httpd-config.xml, and the quotes keep a
                // base path with spaces as one argument.
                var process = Run("mono", "\"" + Exe + "\" /s", server.Dir);

                WaitFor(server.Port);
                Assert.Equal("hello", Body(server.Send("GET", "/hello.txt")));

                // The empty line is the Enter that standalone mode waits for; the process must
                // then exit with code 0 within 10 seconds.
                process.StandardInput.WriteLine();
                Assert.True(process.WaitForExit(10000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void ServiceModeRunsUnderMonoServiceUntilKilled()
        {
            using (var server = new TestServer())
            {
                server.File("hello.txt", "hello");
                server.WriteConfig();
                string lockFile = Path.Combine(server.Dir, "velbezo.lock");
                // mono-service writes the service's process id into the lock file, and that id is
                // what kill receives below.
                Run("mono-service", "-l:" + lockFile + " \"" + Exe + "\"", server.Dir).WaitForExit();

                WaitFor(server.Port);
                Assert.Equal("hello", Body(server.Send("GET", "/hello.txt")));

                // The test counts the service as stopped once a connection to its port is refused,
                // polling 100 times at 100 ms, about 10 seconds.
                Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
                bool stopped = false;
                for (int i = 0; i < 100 && !stopped; i++)
                {
                    Thread.Sleep(100);
                    try { new TcpClient("127.0.0.1", server.Port).Close(); }
                    catch (SocketException) { stopped = true; }
                }
                Assert.True(stopped);
            }
        }

        [Fact]
        public void OtherArgumentsPrintTheUsage()
        {
            // /h is none of the switches the usage lists, and any such argument prints the usage.
            var process = Run("mono", "\"" + Exe + "\" /h", Path.GetTempPath());
            // Output is read to the end before WaitForExit, so a full stdout pipe cannot block the
            // child while the test waits for it.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Contains("使用方法", output);
            Assert.Contains("/s　スタンドアロンモード", output);
            Assert.Contains("/i　サービスとしてインストールします。", output);
            Assert.Contains("/u　サービスをアンインストールします。", output);
        }
    }
}
