/*
 * Runs TextChecker end to end against a search stub process that answers queries on one local port
 * and serves test pages on another. The class fixture starts the stub once for all tests and kills
 * it afterwards. Each test takes a fresh checker whose search address points at the stub and whose
 * log lines land in the test's list as "type: node". The tests cover the check modes, ignored
 * domains, a failing download, stopping, comparing with given texts and checking a site.
 */
using PelleVik.PlagiatSearch.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PelleVik.PlagiatSearch.Tests
{
	/// <summary>
	/// The search stub of stubs/ over the pages of tests/data/pages.
	/// </summary>
	public sealed class SearchStubFixture : IDisposable
	{
		public readonly int SearchPort = TestUtil.FreePort();
		public readonly int PagesPort = TestUtil.FreePort();
		private readonly Process _Stub;

		public SearchStubFixture()
		{
			string pages = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "pages");
			_Stub = TestUtil.StartExe("SearchStub.exe", SearchPort + " " + PagesPort + " \"" + pages + "\"", pages, true);
			// Blocks until the stub prints its first line, so no test queries it before it is
			// listening.
			_Stub.StandardOutput.ReadLine();
		}

		public string PageUrl(string name)
		{
			return "http://127.0.0.1:" + PagesPort + "/" + name;
		}

		public TextChecker Checker(List<string> log)
		{
			TextChecker checker = new TextChecker();
			checker.SearchUrl = "http://127.0.0.1:" + SearchPort + "/search?text={0}";
			checker.Log = (node, type) => log.Add(type + ": " + node);
			return checker;
		}

		public void Dispose()
		{
			_Stub.Kill();
		}
	}

	public class CheckTests : IClassFixture<SearchStubFixture>
	{
		/// <summary>
		/// Frames one sentence that the tests expect to find on history.html between sentences of
		/// its own, so the result should be partly copied rather than fully copied.
		/// </summary>
		private const string Copied = "Мой рассказ. Купцы со всех концов страны везли сюда мед, воск и пушнину, и скоро вокруг стен вырос шумный торговый посад. Конец рассказа о поездке.";
		private const string Original = "Вчера мы долго гуляли по набережной, смотрели на корабли и ели мороженое у фонтана.";
		private readonly SearchStubFixture _Stub;
		private readonly List<string> _Log = new List<string>();

		public CheckTests(SearchStubFixture stub)
		{
			_Stub = stub;
		}

		[Fact]
		public void CopiedPassageFindsItsSourceAndMarksIt()
		{
			CheckResult result = _Stub.Checker(_Log).Check(Copied, CheckMode.Standard);

			Assert.InRange(result.Uniqueness, 1, 60);
			Assert.Equal(_Stub.PageUrl("history.html"), result.Sources[0].Name);
			Assert.Single(result.Sources);
			Assert.Contains("<span style=\"BACKGROUND-COLOR: rgb(255,255,0)\">пушнину</span>", result.Text.ToHtml());
			// Words of the framing sentences must stay unmarked, and the source's highlight must
			// mark only what was shared, not the rest of its page.
			Assert.DoesNotContain("rgb(255,255,0)\">поездке", result.Text.ToHtml());
			Assert.Contains("rgb(255,255,0)\">пушнину", result.Sources[0].Highlight.ToHtml());
			Assert.DoesNotContain("rgb(255,255,0)\">собор", result.Sources[0].Highlight.ToHtml());
			Assert.Contains(_Log, l => l.StartsWith("Message: Запрос 1 из"));
			Assert.Contains(result.Sources[0].Name, result.ReportHtml());
		}

		[Fact]
		public void TextFoundNowhereIsUnique()
		{
			CheckResult result = _Stub.Checker(_Log).Check(Original, CheckMode.Express);

			Assert.Equal(100, result.Uniqueness);
			Assert.Empty(result.Sources);
		}

		[Fact]
		public void RewriteFindsReorderedWordsWhereStandardDoesNot()
		{
			string reordered = "Купцы страны со всех концов везли мед сюда, пушнину и воск, и вокруг скоро стен торговый вырос шумный посад.";

			Assert.Equal(100, _Stub.Checker(_Log).Check(reordered, CheckMode.Standard).Uniqueness);
			Assert.True(_Stub.Checker(_Log).Check(reordered, CheckMode.Rewrite).Uniqueness < 100);
		}

		[Fact]
		public void IgnoredDomainIsNoSource()
		{
			TextChecker checker = _Stub.Checker(_Log);
			checker.IgnoredDomains.Add("0.0.1");

			Assert.Empty(checker.Check(Copied, CheckMode.Standard).Sources);
		}

		[Fact]
		public void FailingDownloadIsLoggedAndCheckEnds()
		{
			TextChecker checker = _Stub.Checker(_Log);
			// A free port has nothing listening, so the search download fails; the check must log
			// the error and end with the text counted as fully unique.
			checker.SearchUrl = "http://127.0.0.1:" + TestUtil.FreePort() + "/search?text={0}";

			CheckResult result = checker.Check(Copied, CheckMode.Express);

			Assert.Equal(100, result.Uniqueness);
			Assert.Contains(_Log, l => l.StartsWith("Error: Ошибка загрузки"));
		}

		[Fact]
		public void StoppedCheckEndsEarly()
		{
			TextChecker checker = _Stub.Checker(_Log);
			// This log keeps only the node text and stops the checker at its first entry, so
			// exactly one query message and then the stop message are expected.
			checker.Log = (node, type) =>
			{
				_Log.Add(node);
				checker.Stop();
			};

			checker.Check(Copied, CheckMode.Deep);

			Assert.Single(_Log, l => l.StartsWith("Запрос"));
			Assert.Equal("Проверка остановлена", _Log.Last());
		}

		[Fact]
		public void CompareMarksSharedWordsOfGivenTexts()
		{
			Dictionary<string, string> texts = new Dictionary<string, string> { { "a.txt", Original }, { "b.txt", "Чужой текст: гуляли по набережной, смотрели на корабли." } };

			CheckResult result = _Stub.Checker(_Log).Compare(Original + " Потом поехали домой.", texts, CheckMode.Standard);

			Assert.Equal(new[] { "a.txt", "b.txt" }, result.Sources.Select(s => s.Name));
			Assert.Contains("rgb(255,255,0)\">фонтана</span>", result.Text.ToHtml());
			Assert.DoesNotContain("rgb(255,255,0)\">домой", result.Text.ToHtml());
		}

		[Fact]
		public void SiteCheckIgnoresOwnDomain()
		{
			TextChecker checker = _Stub.Checker(_Log);

			CheckResult result = checker.CheckSite(_Stub.PageUrl("history.html"), CheckMode.Standard);

			Assert.Contains("деревянную крепость", result.Text.Text);
			Assert.Empty(result.Sources);
			// The page's own domain is skipped during the check but must not be left behind in
			// IgnoredDomains.
			Assert.Empty(checker.IgnoredDomains);
		}
	}
}
