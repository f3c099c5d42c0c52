/*
 * Tests the services around the checker: loading texts from a MySQL table and comparing against
 * them, the word statistics report, the update check that hands off to the updater, the synonym
 * dictionary, and saving and loading settings. Each test writes into its own table or temporary
 * directories. The update test removes what it writes into the binaries directory.
 */
using MySqlConnector;
using PelleVik.PlagiatSearch.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PelleVik.PlagiatSearch.Tests
{
	public class ServicesTests
	{
		/// <summary>
		/// The MariaDB database and user that .ci/run makes on this machine.
		/// </summary>
		private const string MySqlConnection = "Server=localhost;Database=plagiat_test;User ID=plagiat;Password=plagiat";

		[Fact]
		public void RowSharingPassageIsMarked()
		{
			// A new table name on each run, made of the Guid's 32 hex digits, keeps runs from
			// seeing each other's rows.
			string table = "texts_" + Guid.NewGuid().ToString("N");
			using (MySqlConnection connection = new MySqlConnection(MySqlConnection))
			{
				connection.Open();
				new MySqlCommand("CREATE TABLE " + table + " (name VARCHAR(50), body TEXT)", connection).ExecuteNonQuery();
				string[,] rows = { { "статья", "Весной огородники готовят грядки и вносят перегной." }, { "заметка", "Звезды рождаются в облаках газа." } };
				for (int i = 0; i < rows.GetLength(0); i++)
				{
					MySqlCommand insert = new MySqlCommand("INSERT INTO " + table + " VALUES (@name, @body)", connection);
					insert.Parameters.AddWithValue("@name", rows[i, 0]);
					insert.Parameters.AddWithValue("@body", rows[i, 1]);
					insert.ExecuteNonQuery();
				}
			}

			List<KeyValuePair<string, string>> texts = MySqlTexts.Load(MySqlConnection, "SELECT name, body FROM " + table);
			// Only the first row shares the passage about gardeners preparing beds, so it is
			// expected to be the single source.
			CheckResult result = new TextChecker().Compare("Каждый год огородники готовят грядки и сажают томаты.", texts, CheckMode.Standard);

			Assert.Equal(2, texts.Count);
			Assert.Equal("статья", Assert.Single(result.Sources).Name);
			Assert.Throws<MySqlException>(() => MySqlTexts.Load(MySqlConnection, "SELECT nothing FROM " + table));
		}

		[Fact]
		public void SeoCountsWordsCharactersAndFrequentWords()
		{
			string html = SeoAnalyzer.Analyze("Кот и кот. Пес!");

			// The counts for "Кот и кот. Пес!" are 4 words, 15 characters, and 12 without the 3
			// spaces. There are 3 unique words, since кот matches regardless of case, and кот is 2
			// of 4 words, or 50%. The trailing < makes each number match exactly, not as the
			// prefix of a longer one.
			Assert.Contains("Слов: 4<", html);
			Assert.Contains("Символов с пробелами: 15<", html);
			Assert.Contains("Символов без пробелов: 12<", html);
			Assert.Contains("Уникальных слов: 3<", html);
			Assert.Contains("<li>кот — 2 (50%)</li>", html);
		}

		[Fact]
		public void NewerManifestDownloadsFilesForTheUpdater()
		{
			string site = TestUtil.NewTempDir();
			string rel = Path.GetFileName(TestUtil.NewTempDir());
			// The manifest holds the version on its first line, then one source|target pair per
			// file, with the target relative to the binaries directory.
			File.WriteAllText(Path.Combine(site, "update.txt"), "2.1.0\ncore.bin|" + rel + "/core.bin\n");
			File.WriteAllBytes(Path.Combine(site, "core.bin"), new byte[] { 7, 8, 9 });
			string url = new Uri(Path.Combine(site, "update.txt")).AbsoluteUri;
			// This process's id is handed to the updater, and the process must have exited once
			// the updater has run.
			Process caller = Process.Start("sleep", "60");
			try
			{
				CheckUpdateEventArgs e = CheckUpdateEventArgs.Check(url, new Version(2, 0, 5), TestUtil.BinDir, caller.Id);

				Assert.True(e.UpdateAvailable);
				Assert.Equal(Path.Combine(TestUtil.BinDir, "PelleVikPlagiatSearchUpdater.exe"), e.UpdaterPath);
				TestUtil.RunExe(Path.GetFileName(e.UpdaterPath), e.UpdaterArguments, TestUtil.NewTempDir());
				Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(Path.Combine(TestUtil.BinDir, rel, "core.bin")));
				Assert.True(caller.HasExited);
			}
			finally
			{
				if (!caller.HasExited)
				{
					caller.Kill();
				}

				Directory.Delete(Path.Combine(TestUtil.BinDir, rel), true);
			}

			// An equal version is not an update, and a missing manifest must throw.
			Assert.False(CheckUpdateEventArgs.Check(url, new Version(2, 1, 0), TestUtil.BinDir, 1).UpdateAvailable);
			Assert.ThrowsAny<Exception>(() => CheckUpdateEventArgs.Check(new Uri(Path.Combine(site, "none.txt")).AbsoluteUri, new Version(1, 0), TestUtil.BinDir, 1));
		}

		[Fact]
		public void SynonymsInAnyCaseFromShippedAndInstalledDictionary()
		{
			Synonyms.Load(Path.Combine(TestUtil.BinDir, Synonyms.DefaultFileName));
			Assert.Contains("крупный", Synonyms.Find("БОЛЬШОЙ"));
			Assert.Empty(Synonyms.Find("абракадабра"));

			string other = Path.Combine(TestUtil.NewTempDir(), "syn.txt");
			File.WriteAllText(other, "абракадабра,заклинание\n");
			Synonyms.Load(other);
			Assert.Equal(new[] { "заклинание" }, Synonyms.Find("Абракадабра"));
			// Loading a second file replaces the dictionary rather than adding to it, so the word
			// from the shipped dictionary is gone.
			Assert.Empty(Synonyms.Find("большой"));
		}

		[Fact]
		public void SettingsSavedAndLoaded()
		{
			string path = Path.Combine(TestUtil.NewTempDir(), "sub", "settings.xml");
			// A missing file yields default settings, and Save must create the absent sub
			// directory.
			Assert.Equal("", Settings.Load(path).SearchUrl);

			Settings settings = new Settings { SearchUrl = "http://localhost:1/s?q={0}", MySqlQuery = "SELECT a, b FROM c" };
			settings.Save(path);
			Settings loaded = Settings.Load(path);

			Assert.Equal(settings.SearchUrl, loaded.SearchUrl);
			Assert.Equal(settings.MySqlQuery, loaded.MySqlQuery);
		}
	}
}
