/*
 * Hosts an HTTP server (Core) either as a Windows service or from the console. Main hands its
 * arguments to svcMain. With no arguments, svcMain sets the working directory from the service's
 * registry entry and runs the service, whose OnStart and OnStop create and stop a Core. With
 * arguments, /s runs a Core until Enter is pressed, while /i and /u drive installutil and net
 * through ProcessObject and echo their output.
 */
using System;
using System.CodeDom;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Velbezo
{
	public class Service : System.ServiceProcess.ServiceBase
	{
		public static string SvcName = "Velbezo Http Server";
		/// <summary>
		/// OnStart stores the server here and in Core.Instance, and OnStop stops it, so OnStop
		/// needs OnStart to have run first.
		/// </summary>
		public static Core httpd;

		public Service()
		{
			this.ServiceName = SvcName;
			this.CanStop = true;
			this.CanShutdown = false;
			this.CanPauseAndContinue = false;
			this.AutoLog = true;
		}

		protected override void OnStart(string[] args)
		{
			httpd = Core.Instance = new Core();
			httpd.Start();
		}

		protected override void OnStop()
		{
			httpd.Stop();
		}

		private static void svcMain(string[] args)
		{
			PrintInformation();

			// An empty argument list is taken to mean the process was started by the service
			// control manager.
			if (0 == args.Length)
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + SvcName);
				if (null != key)
				{
					string imagePath = (string)key.GetValue("ImagePath");
					key.Close();
					
					// For example, "\"C:\\app\\velbezo.exe\"" loses its quotes, splits into C:,
					// app and velbezo.exe, and rejoins all but the last part as C:\app.
					string[] pathArray = imagePath.Trim(new char[] { '"' }).Split('\\');
					imagePath = string.Join("\\", pathArray, 0, pathArray.Length - 1);
					Console.WriteLine(imagePath);
					
					// Relative paths then resolve from the executable's folder instead of the
					// service's default start directory.
					Environment.CurrentDirectory = imagePath;
				}
				ServiceBase.Run(new Service());
				return;
			}
			else
			{
				string windir = Environment.GetEnvironmentVariable("windir");
				string installUtilExepath = windir + "\\Microsoft.NET\\Framework\\v4.0.30319\\installutil.exe";
				ProcessObject p = new ProcessObject();

				switch (args[0].ToLower())
				{
					case "/s": /* スタンドアロンモードでHTTPサーバを起動 */
						// Only the first argument is lowercased, so /D must be uppercase.
						if (args.Length >= 2 && args[1] == "/D")
						{
							Core.debug = true;
						}

						Core core = new Core();
						core.Start();
						
						Console.WriteLine("Press <Enter> server is going to stop.");
						Console.ReadLine();
						core.Stop();
						break;

					case "/i":
						if (File.Exists(installUtilExepath))
						{
							p.file = installUtilExepath;
							p.arg = "velbezo.exe";
							p.Start();
							p.Wait();
							print(p.stdout);
							
							p.file = "net";
							p.arg = string.Format("start \"{0}\"", SvcName);
							p.Start();
							p.Wait();
							print(p.stdout);
						}
						else
						{
							Console.WriteLine("Error. InstallUtil.exe was not found.");
						}
						break;

					case "/u":
						if (File.Exists(installUtilExepath))
						{
							p.file = "net";
							p.arg = string.Format("stop \"{0}\"", SvcName);
							p.Start();
							p.Wait();
							print(p.stdout);
							
							p.file = installUtilExepath;
							p.arg = "velbezo.exe /u";
							p.Start();
							p.Wait();
							print(p.stdout);
						}
						else
						{
							Console.WriteLine("Error. InstallUtil.exe was not found.");
						}
						break;

					case "/w":
						break;

					// /h and any unknown switch show this usage text.
					default:
						string message = "使用方法\n/s　スタンドアロンモード、アプリケーションとして実行します。\n/i　サービスとしてインストールします。(管理者として実行してください)\n/u　サービスをアンインストールします。(管理者として実行してください)\n/h　このメッセージを表示します。\n";
						Console.WriteLine(message);
						break;
				}
			}
		}

		[STAThread()]
		static void Main(string[] args)
		{
			svcMain(args);
		}

		static private void PrintInformation()
		{
			Console.WriteLine("Velbezo.  HttpServer & Service [Version 10.0]");
			Console.WriteLine("Copyright (c) Contoso.example 2008-2012");
			Console.WriteLine();
		}

		static private void print(Stream strm)
		{
			System.IO.StreamReader sr;
			// The child processes' output is decoded as Shift_JIS.
			sr = new System.IO.StreamReader(strm, System.Text.Encoding.GetEncoding("shift_jis"));
			Console.WriteLine(sr.ReadToEnd());
		}
	}
}
