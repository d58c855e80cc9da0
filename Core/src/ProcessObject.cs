/*
 * Starts an external program with its stdin and stdout redirected and exposes the raw pipes to
 * callers. Execute runs one program to completion and returns its output. Start copies file, arg,
 * path and environment into a ProcessStartInfo, launches the program, and sets IsStopped when it
 * exits. Wait, Kill, Close and ExitCode act on p, so they need a successful Start first.
 */
namespace Velbezo
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Dynamic;
    using System.IO;

    public class ProcessObject
    {
        public string filePath;
        public string serviceName;
        public string relativeDll;
        public string path;
        public string file;
        public string arg;
        public Stream stdin;
        public Stream stdout;
        public Stream stderr;
        public bool shellExecute;

        public Dictionary<string, string> environment = new Dictionary<string, string>();

        public Process p;
        public ProcessStartInfo psi;
        public DateTime starttime = DateTime.Now;
        public DateTime lastaccess = DateTime.Now;
        public dynamic etc = new ExpandoObject();

        public bool IsStopped;
        public string Id;

        public bool Start()
        {
            var psi = new ProcessStartInfo();

            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardError = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.FileName = file;
            psi.Arguments = arg;
            psi.WorkingDirectory = path;
            // The start info is kept on the instance, so environment entries added after Start are
            // not applied to the running process.
            this.psi = psi;

            // Each entry replaces any inherited variable of the same name.
            foreach (var item in environment) {
                psi.EnvironmentVariables[item.Key] = item.Value;
            }

            try {
                IsStopped = false;
                p = Process.Start(psi);
                stdin = p.StandardInput.BaseStream;
                stdout = p.StandardOutput.BaseStream;
                p.EnableRaisingEvents = true;
                // Exited fires only because EnableRaisingEvents is set; until then IsStopped stays
                // false.
                p.Exited += (obj,a) => { IsStopped = true; };
            } catch (Exception e) {
                Console.Error.WriteLine("ProcessObject.Start: {0}", e.Message);
                return false;
            }
            return true;
        }

        public void Wait()
        {
            p.WaitForExit();
        }

        public void Kill()
        {
            p.Kill();
        }

        public void Close()
        {
            p.Close();
        }

        public int ExitCode()
        {
            return p.ExitCode;
        }

        public static string Execute(string file, string path, string arg)
        {
            var op = new ProcessObject();
            op.path = path;
            op.file = file;
            op.arg = arg;
            // A failed start returns null rather than empty output, so callers can tell the two
            // apart.
            if (!op.Start()) {
                return null;
            }
            // read all the output before waiting: a full pipe would stop the program
            var text = op.p.StandardOutput.ReadToEnd();
            op.Wait();
            // Close runs after the exit, so the output has already been read in full.
            op.Close();
            return text;
        }
    }
}
