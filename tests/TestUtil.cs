using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace PelleVik.PlagiatSearch.Tests
{
	/// <summary>
	/// Paths of the built programs and a way to run them as the user would.
	/// </summary>
	internal static class TestUtil
	{
		public static readonly string BinDir = FindBinDir();

		private static string FindBinDir()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "PlagiatSearch.sln")))
			{
				dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
			}

			return Path.Combine(dir, "bin");
		}

		public static string NewTempDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "pstest_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// Runs a program of bin/ under Mono (or directly on Windows); RunExe waits for it to end.
		/// </summary>
		public static int RunExe(string exeName, string arguments, string workDir)
		{
			using (Process process = StartExe(exeName, arguments, workDir, false))
			{
				if (!process.WaitForExit(60000))
				{
					process.Kill();
				}

				return process.ExitCode;
			}
		}

		public static Process StartExe(string exeName, string arguments, string workDir, bool readOutput)
		{
			string exe = Path.Combine(BinDir, exeName);
			bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
			// Mono splits the argument line as a shell does, where a backslash escapes the next
			// character; doubling keeps the updater's "\id" switches as written.
			arguments = windows ? arguments : arguments.Replace("\\", "\\\\");
			ProcessStartInfo psi = new ProcessStartInfo(windows ? exe : "mono", windows ? arguments : "\"" + exe + "\" " + arguments);
			psi.WorkingDirectory = workDir;
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = readOutput;
			return Process.Start(psi);
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}
