/*
 * Replaces program files with downloaded copies and then restarts the main program. Main reads
 * flag-prefixed command-line arguments into a process id, a temp directory and pairs of temp file
 * names and target paths. It validates them and logs the first problem to log_error.txt. It then
 * stops the process with that id so its files can be overwritten, copies each temp file over its
 * target with retries, deletes the temp copy, and logs each step to log_update.txt. Whenever an id
 * was parsed, the main executable is started again at the end, even when validation failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace PelleVik.PlagiatSearchUpdater
{
	class Program
	{
		static void Main(string[] args)
		{
			int process_id = -1;
			string temp_dir_path = "";
			string program_dir_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			List<string> temp_file_names = new List<string>();
			List<string> real_file_paths = new List<string>();
			List<string> exe_file_paths = new List<string>();
			string error_string = "";
			string param_name = "";
			// Each flag sets the mode for the values that follow it, so one "\a" can be followed
			// by several pairs; a value that fails its check is skipped and leaves the default in
			// place.
			foreach (string arg in args)
			{
				if (arg == "\\id") param_name = "id";
				else if (arg == "\\a") param_name = "a";
				else if (arg == "\\d") param_name = "d";
				else if (arg == "\\t") param_name = "t";
				else
					switch (param_name)
					{
						case "id":
							int td = 0;
							if (!int.TryParse(arg, out td))
								continue;
							process_id = td;
							break;
						case "t":
							if (!Directory.Exists(arg))
								continue;
							temp_dir_path = arg;
							break;
						case "a":
							// A value like "x.tmp|lib\y.dll" pairs a name inside the temp
							// directory with a path relative to the program directory; a value
							// with no bar or more than one is dropped. The two lists stay
							// index-aligned because both are added together.
							string[] aparams = arg.Split('|');
							if (aparams.Length != 2)
								continue;
							temp_file_names.Add(aparams[0]);
							real_file_paths.Add(program_dir_path + Path.DirectorySeparatorChar + aparams[1]);
							break;
						case "r":
							string epath = program_dir_path + Path.DirectorySeparatorChar + arg;
							if (File.Exists(epath)) exe_file_paths.Add(epath);
							break;
					}
			}
			// Only the first failing check is reported, and temp files are checked only up to the
			// first missing one.
			if (process_id == -1)
			{
				error_string = DateTime.Now.ToShortDateString() + ": " + Properties.Resources.StrUpdaterDidntGotApplicationProcessId;
			}
			else if (temp_dir_path == "")
			{
				error_string = DateTime.Now.ToShortDateString() + ": " + Properties.Resources.StrUpdaterDidntGotCorrectPathToTempFile;
			}
			else
			{
				foreach (string temp_file_name in temp_file_names)
				{
					string temp_path = temp_dir_path + Path.DirectorySeparatorChar + temp_file_name;
					if (!File.Exists(temp_path))
					{
						error_string = DateTime.Now.ToShortDateString() + ": " + Properties.Resources.StrUpdaterGotNotExistedPathToFile + " - " + temp_path;
						break;
					}
				}
			}
			// The relative name puts the log in the current working directory, not the program
			// directory.
			if (error_string != "")
				using (StreamWriter sw = File.CreateText("log_error.txt"))
					sw.WriteLine(error_string);
			if (process_id != -1)
			{
				// A caller that has already exited needs no stopping.
				try
				{
					Process process = Process.GetProcessById(process_id);
					process.Kill();
				}
				catch (ArgumentException) { }
				catch (InvalidOperationException) { }
			}
			if (error_string == "")
				using (StreamWriter sw = File.CreateText("log_update.txt"))
				{
					// The pause gives the stopped process time to release its files before they
					// are overwritten.
					System.Threading.Thread.Sleep(3000);
					for (int i = 0; i < temp_file_names.Count; ++i)
					{
						string temp_path = temp_dir_path + Path.DirectorySeparatorChar + temp_file_names[i];
						string real_path = real_file_paths[i];

						byte[] data = File.ReadAllBytes(temp_path);
						int j = 0;
						// Up to 10 attempts per file, with a 3-second pause after each failed one,
						// so a locked target is retried for about 30 seconds.
						for (; j < 10; ++j)
						{
							try
							{
								FileInfo fi = new FileInfo(real_path);
								DirectoryInfo di = fi.Directory;
								List<string> create_dirs = new List<string>();
								// Missing directories are collected from the target's folder
								// upward until an existing one is found, then created top-down; if
								// even the root is missing, the throw below lands in the catch and
								// counts as a failed attempt.
								bool find_parent_to_create = di.Exists;
								if (!find_parent_to_create)
								{
									while (!find_parent_to_create)
									{
										create_dirs.Add(di.FullName);
										if (di.Parent == null) break;
										di = di.Parent;
										find_parent_to_create = di.Exists;
									}
								}
								if (!find_parent_to_create)
									throw new Exception("Couldn't write file: " + real_path);
								for (int q = create_dirs.Count - 1; q >= 0; --q)
									Directory.CreateDirectory(create_dirs[q]);
								using (FileStream  fs = File.Create(real_path, data.Length))
									fs.Write(data, 0, data.Length);
								sw.WriteLine(DateTime.Now.ToLongTimeString() + ": " + Properties.Resources.StrFileWasUpdated + ": " + real_path);
								break;
							}
							catch (Exception e)
							{
								sw.WriteLine(DateTime.Now.ToLongTimeString() + ": " + Properties.Resources.StrCouldntUpdateFile + ": " + real_path + " " + Properties.Resources.StrDueToError + ": " + e.Message);
							}
							System.Threading.Thread.Sleep(3000);
						}
						// After ten failures the remaining files are left untouched and this
						// file's temp copy is kept.
						if (j == 10) break;
						// The temp copy is deleted only after its target was written.
						File.Delete(temp_path);
						sw.WriteLine(DateTime.Now.ToLongTimeString() + ": " + Properties.Resources.StrTempFileWasDeleted + ": " + temp_path);
					}
				}
			if (process_id != -1)
			{
				// The restart uses a fixed executable name in the program directory, whatever
				// files were just updated.
				string exe_file = "PrisariaAntiplagiat.exe";
				string exe_path = program_dir_path + Path.DirectorySeparatorChar + exe_file;
				Process.Start(exe_path);
			}
		}
	}
}
