/*
 * Runs the updater executable with a command line of \id (caller process id), \t (folder of
 * downloaded files) and \a (source|target pairs). It then checks the files the updater writes, the
 * caller it ends and the two log files in the working directory. Expected messages are read from
 * the updater's own resources, so the checks follow whatever text it ships.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using Xunit;

namespace PelleVik.PlagiatSearch.Tests
{
	public class UpdaterTests
	{
		private const string Updater = "PelleVikPlagiatSearchUpdater.exe";

		private static string Resource(string name)
		{
			Assembly updater = Assembly.LoadFrom(Path.Combine(TestUtil.BinDir, Updater));
			return new ResourceManager("PelleVik.PlagiatSearchUpdater.Properties.Resources", updater).GetString(name);
		}

		[Fact]
		public void ReplacesFilesStopsCallerAndLogs()
		{
			string work = TestUtil.NewTempDir();
			string temp = TestUtil.NewTempDir();
			string rel = Path.GetFileName(TestUtil.NewTempDir());
			string target = Path.Combine(TestUtil.BinDir, rel);
			File.WriteAllBytes(Path.Combine(temp, "a.tmp"), new byte[] { 1, 2, 3 });
			File.WriteAllText(Path.Combine(temp, "b.tmp"), "новый");
			Process caller = Process.Start("sleep", "60");
			try
			{
				// a.tmp goes to a sub folder that does not exist yet, so the updater must create
				// nested directories.
				TestUtil.RunExe(Updater, "\\id " + caller.Id + " \\t \"" + temp + "\" \\a \"a.tmp|" + rel + "/sub/a.bin\" \"b.tmp|" + rel + "/b.txt\"", work);

				// The updater must end the caller, and five seconds is the allowed wait.
				Assert.True(caller.WaitForExit(5000));
				Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(target, "sub", "a.bin")));
				Assert.Equal("новый", File.ReadAllText(Path.Combine(target, "b.txt")));
				// The sources are moved out of the temporary folder, not copied.
				Assert.Empty(Directory.GetFiles(temp));
				string log = File.ReadAllText(Path.Combine(work, "log_update.txt"));
				Assert.Contains(Path.Combine(temp, "a.tmp"), log);
				Assert.Contains(Resource("StrFileWasUpdated"), log);
				Assert.False(File.Exists(Path.Combine(work, "log_error.txt")));

				// A caller that has already exited still gets its update.
				File.WriteAllText(Path.Combine(temp, "c.tmp"), "после");
				TestUtil.RunExe(Updater, "\\id " + caller.Id + " \\t \"" + temp + "\" \\a \"c.tmp|" + rel + "/b.txt\"", work);
				Assert.Equal("после", File.ReadAllText(Path.Combine(target, "b.txt")));
			}
			finally
			{
				if (!caller.HasExited)
				{
					caller.Kill();
				}

				if (Directory.Exists(target))
				{
					Directory.Delete(target, true);
				}
			}
		}

		[Fact]
		public void BadInputLogsErrorAndCopiesNothing()
		{
			string work = TestUtil.NewTempDir();
			string temp = TestUtil.NewTempDir();
			string rel = Path.GetFileName(TestUtil.NewTempDir());
			File.WriteAllText(Path.Combine(temp, "a.tmp"), "x");

			// With no \id, the run must stop at the error and never start updating.
			TestUtil.RunExe(Updater, "\\t \"" + temp + "\" \\a \"a.tmp|" + rel + "/a.txt\"", work);
			Assert.Contains(Resource("StrUpdaterDidntGotApplicationProcessId"), File.ReadAllText(Path.Combine(work, "log_error.txt")));
			Assert.False(File.Exists(Path.Combine(work, "log_update.txt")));

			Process caller = Process.Start("sleep", "60");
			try
			{
				// One missing source must stop the whole run: nothing reaches the target directory
				// and a.tmp stays in place, so all sources are checked before any is copied.
				TestUtil.RunExe(Updater, "\\id " + caller.Id + " \\t \"" + temp + "\" \\a \"a.tmp|" + rel + "/a.txt\" \"gone.tmp|" + rel + "/b.txt\"", work);
				string error = File.ReadAllText(Path.Combine(work, "log_error.txt"));
				Assert.Contains(Resource("StrUpdaterGotNotExistedPathToFile"), error);
				Assert.Contains("gone.tmp", error);
				Assert.False(Directory.Exists(Path.Combine(TestUtil.BinDir, rel)));
				Assert.True(File.Exists(Path.Combine(temp, "a.tmp")));
			}
			finally
			{
				if (!caller.HasExited)
				{
					caller.Kill();
				}
			}
		}
	}
}
