/*
 * Runs the main window, which hosts four WinForms browsers inside WPF: editor, matched text, page
 * and journal. It wires menu items and toolbar buttons to handlers and starts checks through
 * TextChecker. Long operations go through _RunWork, which allows one worker thread at a time. Work
 * that touches controls from that thread is passed to the window's thread through Dispatcher, as
 * Log, _ShowResult and the progress callback do. A stop sets _StopRequested for the form's own
 * loops and calls Stop on the checker held in _Checker. Every journal node is kept in _Journal as
 * HTML, so the journal can be rebuilt, saved or autosaved on close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using PelleVik.PlagiatSearch.Core;
using PelleVik.PlagiatSearch.Remote;
using Microsoft.Win32;
using WebBrowser = System.Windows.Forms.WebBrowser;

namespace PelleVik.PlagiatSearch {
	public partial class PlagiatSearchForm {
		#region Fields

		/// <summary>
		/// Label and pattern pairs separated by '|'; files other than .txt are read only if their
		/// extension parses as a FileType name.
		/// </summary>
		private const string DocumentFilter = "Документы|*.txt;*.doc;*.docx;*.pdf;*.odt;*.rtf|Все файлы|*.*";
		/// <summary>
		/// Compared with lowercased extensions, so entries must stay lowercase.
		/// </summary>
		private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff" };

		private WebBrowser editWebBrowser;
		private WebBrowser plainTextWebBrowser;
		private WebBrowser webBrowserPage;
		private WebBrowser journalWebBrowser;

		/// <summary>
		/// Maps each express, deep and rewrite control to its mode; a sender missing from it, such
		/// as the plain check buttons or F5, runs a Standard check.
		/// </summary>
		private readonly Dictionary<object, CheckMode> _CheckModes = new Dictionary<object, CheckMode>();
		/// <summary>
		/// Every journal node's HTML in order; Log appends, the clear button empties it, and saved
		/// or autosaved journals are built from it.
		/// </summary>
		private readonly StringBuilder _Journal = new StringBuilder();
		/// <summary>
		/// Tracks marked positions on the page tab for the first, previous, next and last buttons;
		/// offsets are reset before the page changes and recalculated when loading completes.
		/// </summary>
		private UserBrowserNavigation _PageNavigation;
		private Settings _Settings;
		/// <summary>
		/// The single worker thread; _RunWork refuses new work while it is alive.
		/// </summary>
		private Thread _WorkThread;
		/// <summary>
		/// The running operation's checker, so Stop can reach it; set on the window's thread by
		/// _NewChecker and cleared by the worker when it ends, hence volatile.
		/// </summary>
		private volatile TextChecker _Checker;
		/// <summary>
		/// Read between items by the form's own loops, the batch check and the image search; reset
		/// at the start of each _RunWork.
		/// </summary>
		private volatile bool _StopRequested;
		/// <summary>
		/// The last result shown, saved by the report menu; null until a check finishes.
		/// </summary>
		private CheckResult _LastResult;

		#endregion

		public PlagiatSearchForm()
		{
			// Must come first, since everything below uses the named controls.
			InitializeComponent();
			_Settings = Core.Settings.Load(Core.Settings.DefaultPath);

			editWebBrowser = _CreateBrowser(editWebBrowserHost);
			plainTextWebBrowser = _CreateBrowser(plainTextWebBrowserHost);
			webBrowserPage = _CreateBrowser(webBrowserPageHost);
			journalWebBrowser = _CreateBrowser(journalWebBrowserHost);
			_PageNavigation = new UserBrowserNavigation(webBrowserPage);
			webBrowserPage.DocumentCompleted += (s, e) =>
			{
				_PageNavigation.CalculateOffsets(true);
				webPageStatusToolStripLabel.Content = "Готово";
			};
			webBrowserPage.ProgressChanged += (s, e) =>
				progressDownloadToolStripProgressBar.Value = e.MaximumProgress > 0 ? Math.Min(100, 100 * e.CurrentProgress / e.MaximumProgress) : 0;
			journalWebBrowser.Navigating += journalWebBrowser_Navigating;
			journalWebBrowser.DocumentCompleted += (s, e) => _ScrollJournal();
			// Gives the journal a document body early, so Log can append nodes instead of
			// reloading the page.
			journalWebBrowser.DocumentText = _HtmlPage("");

			_SetTexts();

			// Each mode is reachable from three controls, and all of them share one click handler
			// that reads the mode from the sender.
			_CheckModes[expressCheckToolStripMenuItem] = _CheckModes[expressCheckBigButton] = _CheckModes[expressCheckToolStripMenuItem2] = CheckMode.Express;
			_CheckModes[deepCheckToolStripMenuItem] = _CheckModes[deepCheckBigButton] = _CheckModes[deepCheckToolStripMenuItem2] = CheckMode.Deep;
			_CheckModes[rewriteCheckToolStripMenuItem] = _CheckModes[rewriteCheckBigButton] = _CheckModes[rewriteCheckToolStripMenuItem2] = CheckMode.Rewrite;

			_Wire(openFileToolStripMenuItem_Click, openFileToolStripButton);
			_Wire(clearToolStripMenuItem_Click, clearToolStripButton);
			_Wire(copyToolStripMenuItem_Click, copyToolStripButton);
			_Wire(cutToolStripMenuItem_Click, cutToolStripButton);
			_Wire(pasteToolStripMenuItem_Click, pasteToolStripButton);
			_Wire(settingsToolStripMenuItem_Click, settingsToolStripButton, settingsToolStripMenuItem2);
			_Wire(aboutToolStripMenuItem_Click, aboutToolStripButton);
			// The standard-check controls have no _CheckModes entry, which is what makes them run
			// Standard.
			_Wire(checkToolStripMenuItem_Click, standartCheckBigButton, expressCheckBigButton, deepCheckBigButton, rewriteCheckBigButton,
			      checkToolStripButton, checkToolStripMenuItem2, expressCheckToolStripMenuItem2, deepCheckToolStripMenuItem2,
			      rewriteCheckToolStripMenuItem2);
			_Wire(packetCheckToolStripMenuItem_Click, packetCheckBigButton, packetCheckToolStripMenuItem2);
			_Wire(siteCheckToolStripMenuItem_Click, siteCheckBigButton, siteCheckToolStripMenuItem2);
			_Wire(seoServiceToolStripMenuItem_Click, seoCheckBigButton, seoServiceToolStripMenuItem2);
			_Wire(findDupImagesToolStripMenuItem_Click, photoCheckBigButton, findDupImagesToolStripMenuItem2);
			_Wire(stopToolStripMenuItem_Click, stopToolStripButton, stopToolStripMenuItem2);
			_Wire(localCheckToolStripMenuItem_Click, localCheckToolStripMenuItem2);
			_Wire(mySqlCheckToolStripMenuItem_Click, mySqlCheckToolStripMenuItem2);
			_Wire(compareTextsToolStripMenuItem_Click, compareTextsToolStripMenuItem2);
			_Wire(showCanTextToolStripMenuItem_Click, canTextOffToolStripButton);
			goToolStripButton.Click += goToolStripButton_Click;
			cancelToolStripButton.Click += (s, e) => editWebBrowser.Stop();
			stopDownloadToolStripButton.Click += (s, e) => webBrowserPage.Stop();
			editModeText.Checked += editMode_Checked;
			editModeBrowser.Checked += editMode_Checked;
			installSynToolStripMenuItem.Click += installSynToolStripMenuItem_Click;
			clearJournalToolStripButton.Click += clearJournalToolStripButton_Click;
			scrollToFirstToolStripButton.Click += (s, e) => _PageNavigation.ScrollToFirst();
			ScrollToPreviousToolStripButton.Click += (s, e) => _PageNavigation.ScrollToPrevious();
			scrollToNextToolStripButton.Click += (s, e) => _PageNavigation.ScrollToNext();
			scrollToLastToolStripButton.Click += (s, e) => _PageNavigation.ScrollToLast();

			autosaveToolStripMenuItem.IsCheckable = true;
			showBigToolbarToolStripMenuItem.IsCheckable = true;
			showSmallToolbarToolStripMenuItem.IsCheckable = true;
			showCanTextToolStripMenuItem.IsCheckable = true;
			autoScrollJournal.IsChecked = true;
			editModeText.IsChecked = true;
			// No work runs yet, so the stop controls start disabled.
			_SetWorking(false);
			_UpdateViewChecks();
		}

		#region Texts and wiring

		/// <summary>
		/// Every caption is set in code, replacing the markup's text.
		/// </summary>
		private void _SetTexts()
		{
			Title = "Поиск плагиата в текстах";
			titleBar.Text = Title;
			prisariaLinkLabelRun.Text = "Сайт программы";

			fileToolStripMenuItem.Header = "_Файл";
			openFileToolStripMenuItem.Header = "Открыть файл...";
			createReportToolStripMenuItem.Header = "Создать отчет...";
			saveJournalToolStripMenuItem.Header = "Сохранить журнал...";
			autosaveToolStripMenuItem.Header = "Автосохранение журнала";
			exitToolStripMenuItem.Header = "Выход";
			editToolStripMenuItem.Header = "_Правка";
			undoToolStripMenuItem.Header = "Отменить";
			redoToolStripMenuItem.Header = "Повторить";
			clearToolStripMenuItem.Header = "Очистить";
			cutToolStripMenuItem.Header = "Вырезать";
			copyToolStripMenuItem.Header = "Копировать";
			pasteToolStripMenuItem.Header = "Вставить";
			viewToolStripMenuItem.Header = "_Вид";
			editorViewToolStripMenuItem.Header = "Редактор";
			comparerViewToolStripMenuItem.Header = "Сравнение";
			pageViewToolStripMenuItem.Header = "Страница";
			showCanTextToolStripMenuItem.Header = "Панель текста";
			showBigToolbarToolStripMenuItem.Header = "Большая панель инструментов";
			showSmallToolbarToolStripMenuItem.Header = "Малая панель инструментов";
			operationToolStripMenuItem.Header = "_Операции";
			checkToolStripMenuItem.Header = "Проверить (F5)";
			expressCheckToolStripMenuItem.Header = "Экспресс-проверка";
			deepCheckToolStripMenuItem.Header = "Глубокая проверка";
			rewriteCheckToolStripMenuItem.Header = "Проверка на рерайт";
			packetCheckToolStripMenuItem.Header = "Пакетная проверка...";
			siteCheckToolStripMenuItem.Header = "Проверка сайта";
			localCheckToolStripMenuItem.Header = "Локальная проверка...";
			mySqlCheckToolStripMenuItem.Header = "Проверка по базе MySQL";
			stopToolStripMenuItem.Header = "Остановить (Esc)";
			onlineCheckToolStripMenuItem.Header = "Онлайн-проверка";
			seoServiceToolStripMenuItem.Header = "SEO-анализ текста";
			compareTextsToolStripMenuItem.Header = "Сравнить тексты...";
			findDupImagesToolStripMenuItem.Header = "Поиск дубликатов изображений...";
			settingsToolStripMenuItem.Header = "Настройки...";
			extraToolStripMenuItem.Header = "_Дополнительно";
			extensionsToolStripMenuItem.Header = "Расширения";
			helpToolStripMenuItem.Header = "Помо_щь";
			checkUpdateToolStripMenuItem.Header = "Проверить обновления";
			forumToolStripMenuItem.Header = "Форум";
			activateToolStripMenuItem.Header = "Активация";
			faqToolStripMenuItem.Header = "Вопросы и ответы";
			aboutToolStripMenuItem.Header = "О программе";

			openFileToolStripButton.Content = "Открыть";
			clearToolStripButton.Content = "Очистить";
			copyToolStripButton.Content = "Копировать";
			cutToolStripButton.Content = "Вырезать";
			pasteToolStripButton.Content = "Вставить";
			settingsToolStripButton.Content = "Настройки";
			aboutToolStripButton.Content = "О программе";

			standartCheckBigButton.Content = "Проверка";
			expressCheckBigButton.Content = "Экспресс";
			deepCheckBigButton.Content = "Глубокая";
			rewriteCheckBigButton.Content = "Рерайт";
			packetCheckBigButton.Content = "Пакетная";
			siteCheckBigButton.Content = "Сайт";
			seoCheckBigButton.Content = "SEO";
			photoCheckBigButton.Content = "Фото";
			checkToolStripButton.Content = "Проверить";
			stopToolStripButton.Content = "Стоп";
			ignoreDomainsTextBox.ToolTip = ignoreDomainsTextBox2.ToolTip = "Игнорируемые домены через запятую";

			checkToolStripMenuItem2.Content = "Проверить";
			expressCheckToolStripMenuItem2.Content = "Экспресс";
			deepCheckToolStripMenuItem2.Content = "Глубокая";
			rewriteCheckToolStripMenuItem2.Content = "Рерайт";
			stopToolStripMenuItem2.Content = "Стоп";
			packetCheckToolStripMenuItem2.Content = "Пакетная";
			siteCheckToolStripMenuItem2.Content = "Сайт";
			localCheckToolStripMenuItem2.Content = "Локальная";
			mySqlCheckToolStripMenuItem2.Content = "MySQL";
			seoServiceToolStripMenuItem2.Content = "SEO";
			compareTextsToolStripMenuItem2.Content = "Сравнить";
			findDupImagesToolStripMenuItem2.Content = "Фото";
			settingsToolStripMenuItem2.Content = "Настройки";

			tabEditor.Header = "Редактор";
			toolStripLabel2.Text = "Адрес:";
			urlToolStripTextBox.ToolTip = "Адрес страницы для загрузки или проверки сайта";
			goToolStripButton.Content = "Перейти";
			cancelToolStripButton.Content = "Отмена";
			editTextToolStripLabel.Content = "Текст для проверки:";
			editModeText.Content = "Текст";
			editModeBrowser.Content = "Браузер";
			clearContextToolStripMenuItem.Header = "Очистить";
			clearAndPasteToolStripMenuItem.Header = "Очистить и вставить";
			pasteAndCheckToolStripMenuItem.Header = "Вставить и проверить";
			cutContextToolStripMenuItem.Header = "Вырезать";
			copyContextToolStripMenuItem.Header = "Копировать";
			pasteContextToolStripMenuItem.Header = "Вставить";
			replaceSynToolStripMenuItem.Header = "Синонимы";
			installSynToolStripMenuItem.Header = "Установить словарь синонимов...";
			plainTextToolStripLabel.Content = "Текст с совпадениями:";
			canTextOffToolStripButton.Content = "Скрыть";

			tabPage.Header = "Страница";
			stopDownloadToolStripButton.Content = "Стоп";
			webPageStatusToolStripLabel.Content = "";
			scrollToFirstToolStripButton.Content = "<<";
			ScrollToPreviousToolStripButton.Content = "<";
			scrollToNextToolStripButton.Content = ">";
			scrollToLastToolStripButton.Content = ">>";

			((TabItem)mainTabControl.Items[2]).Header = "Журнал";
			toolStripLabel1.Content = "Журнал работы";
			autoScrollJournal.Content = "Автопрокрутка";
			clearJournalToolStripButton.Content = "Очистить журнал";
			totalProcessLabel.Text = "";
			curDocumentLabel.Text = "";
		}

		/// <summary>
		/// Adds the handler once per call; wiring the same button twice would run the handler
		/// twice.
		/// </summary>
		private static void _Wire(RoutedEventHandler handler, params ButtonBase[] buttons)
		{
			foreach (ButtonBase button in buttons)
			{
				button.Click += handler;
			}
		}

		private static WebBrowser _CreateBrowser(System.Windows.Forms.Integration.WindowsFormsHost host)
		{
			WebBrowser browser = new WebBrowser();
			// Script errors on loaded pages are not shown as dialogs.
			browser.ScriptErrorsSuppressed = true;
			host.Child = browser;
			return browser;
		}

		#endregion

		#region Journal, progress and results

		private static string _HtmlPage(string body)
		{
			// The utf-8 meta tag makes the browser read the non-ASCII text correctly.
			return "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"></head>" +
			       "<body style=\"font-family: Segoe UI, Arial; font-size: 12px\">" + body + "</body></html>";
		}

		/// <summary>
		/// Adds one node to the journal; from another thread it is passed to the window's thread.
		/// </summary>
		private void Log(string htmlNode, HtmlNodeType type)
		{
			// From a worker thread the call is re-posted to the window's thread without waiting,
			// so workers never block on the journal.
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new LogDelegate(Log), htmlNode, type);
				return;
			}

			string color = type == HtmlNodeType.Error ? "red" : type == HtmlNodeType.Warning ? "#c06000" : type == HtmlNodeType.Result ? "green" : "black";
			// htmlNode is inserted as HTML, so callers encode any plain text they pass; each node
			// is prefixed with the local time.
			string node = "<div style=\"color: " + color + "\">" + DateTime.Now.ToString("HH:mm:ss") + " " + htmlNode + "</div>";
			_Journal.Append(node);
			// With a loaded journal page the node is appended in place; before that, the whole
			// journal is rebuilt from _Journal, so no node is dropped.
			if (journalWebBrowser.Document != null && journalWebBrowser.Document.Body != null)
			{
				System.Windows.Forms.HtmlElement div = journalWebBrowser.Document.CreateElement("div");
				div.InnerHtml = node;
				journalWebBrowser.Document.Body.AppendChild(div);
				_ScrollJournal();
			}
			else
			{
				journalWebBrowser.DocumentText = _HtmlPage(_Journal.ToString());
			}
		}

		private void _ScrollJournal()
		{
			// IsChecked is nullable, hence == true; scrolling to the body's full height shows the
			// newest node.
			if (autoScrollJournal.IsChecked == true && journalWebBrowser.Document != null && journalWebBrowser.Document.Body != null)
			{
				journalWebBrowser.Document.Window.ScrollTo(0, journalWebBrowser.Document.Body.ScrollRectangle.Height);
			}
		}

		private void _SetProgress(int value)
		{
			// Touches controls, so it must run on the window's thread; workers reach it through
			// Dispatcher.BeginInvoke.
			totalProcessProgressBar.Value = value;
			totalProcessLabel.Text = value + "%";
		}

		private void _SetWorking(bool working)
		{
			// Stop controls are usable only while work runs; the operation label is cleared when
			// it ends.
			stopToolStripMenuItem.IsEnabled = stopToolStripButton.IsEnabled = stopToolStripMenuItem2.IsEnabled = working;
			if (!working)
			{
				curDocumentLabel.Text = "";
			}
		}

		private void _SetTextForWebBrowser(WebBrowser webBrowser, string text)
		{
			// The old page's mark offsets would be stale; DocumentCompleted recalculates them for
			// the new page.
			if (webBrowser == webBrowserPage)
			{
				_PageNavigation.ResetOffsets();
			}

			webBrowser.DocumentText = _HtmlPage(text);
		}

		private void _SetTextForPage(string pageTabName, string toolTipText)
		{
			tabPage.Header = pageTabName;
			tabPage.ToolTip = toolTipText;
		}

		/// <summary>
		/// Shows a result: the summary in the journal, the marked text in the text panel, the best
		/// source marked the same way on the page tab.
		/// </summary>
		private void _ShowResult(CheckResult result)
		{
			if (!Dispatcher.CheckAccess())
			{
				// Invoke waits until the result is shown, so in a batch each file's result appears
				// before the next file starts.
				Dispatcher.Invoke(new Action<CheckResult>(_ShowResult), result);
				return;
			}

			_LastResult = result;
			Log(result.SummaryHtml(), HtmlNodeType.Result);
			_SetTextForWebBrowser(plainTextWebBrowser, result.Text.ToHtml());
			// Sources are sorted by percent, largest first, so Sources[0] is the best match. It
			// goes to the page tab with its percent in the header and its name as the tooltip.
			if (result.Sources.Count > 0)
			{
				_SetTextForWebBrowser(webBrowserPage, result.Sources[0].Highlight.ToHtml());
				_SetTextForPage("Страница: " + result.Sources[0].Percent.ToString("0.#") + "%", result.Sources[0].Name);
			}

			_ShowTextPanel(true);
		}

		/// <summary>
		/// Runs long work on a worker thread, one at a time; errors go to the journal.
		/// </summary>
		private void _RunWork(string title, Action work)
		{
			// A second request while work runs is refused with a message, not queued.
			if (_WorkThread != null && _WorkThread.IsAlive)
			{
				MessageBox.Show(this, "Дождитесь окончания текущей операции или остановите ее.", Title);
				return;
			}

			// Cleared before the thread starts, so a stop from an earlier run does not end this
			// one at once.
			_StopRequested = false;
			curDocumentLabel.Text = title;
			_SetWorking(true);
			_WorkThread = new Thread(() =>
			{
				try
				{
					work();
				}
				catch (Exception err)
				{
					// Any exception ends the work and is logged with the operation's title;
					// per-file errors in the batch and folder loops are caught there instead.
					Log(Utility.HtmlEncode(title + ": " + err.Message), HtmlNodeType.Error);
				}
				finally
				{
					// Runs on the worker, so UI resets are posted to the window's thread; clearing
					// _Checker makes later Stop clicks reach no checker.
					_Checker = null;
					Dispatcher.BeginInvoke(new SetValueDelegate(_SetProgress), 0);
					Dispatcher.BeginInvoke(new SetBoolDelegate(_SetWorking), false);
				}
			});
			// A background thread does not keep the process alive after the window closes.
			_WorkThread.IsBackground = true;
			_WorkThread.Start();
		}

		private TextChecker _NewChecker()
		{
			TextChecker checker = new TextChecker();
			checker.SearchUrl = _Settings.SearchUrl;
			// Both ignore boxes are joined and split on commas, semicolons and spaces, dropping
			// empty entries: "x, y" and "z" give x, y and z.
			checker.IgnoredDomains = (ignoreDomainsTextBox.Text + "," + ignoreDomainsTextBox2.Text)
				.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
			checker.Log = Log;
			// Progress is reported on the worker thread, so it is posted to the window's thread.
			checker.Progress = value => Dispatcher.BeginInvoke(new SetValueDelegate(_SetProgress), value);
			// Published before the work starts, so Stop can reach it at once.
			_Checker = checker;
			return checker;
		}

		#endregion

		#region Documents and editor

		private string _GetEditorText()
		{
			// The whole document's text, trimmed so whitespace-only input counts as empty.
			return new TextRange(editTextRichTextBox.Document.ContentStart, editTextRichTextBox.Document.ContentEnd).Text.Trim();
		}

		/// <summary>
		/// The text to check: the editor's, or the loaded page's in browser mode.
		/// </summary>
		private string _GetCheckText()
		{
			if (editModeBrowser.IsChecked == true)
			{
				// In browser mode the loaded page's visible text is checked; with no page loaded
				// the text is empty.
				return editWebBrowser.Document != null && editWebBrowser.Document.Body != null ? editWebBrowser.Document.Body.InnerText ?? "" : "";
			}

			return _GetEditorText();
		}

		private void _SetEditorText(string text)
		{
			// Replaces the document with one paragraph, switches to text mode and shows the editor
			// tab; it touches controls, so workers call it through Dispatcher.Invoke.
			editTextRichTextBox.Document = new FlowDocument(new Paragraph(new Run(text)));
			editModeText.IsChecked = true;
			mainTabControl.SelectedItem = tabEditor;
		}

		/// <summary>
		/// Reads a document: .txt directly, other types through the worker process.
		/// </summary>
		private static string _ReadDocument(string path)
		{
			// The extension without its dot, lowercased, so .TXT and .txt are read alike.
			string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
			if (ext == "txt")
			{
				return File.ReadAllText(path);
			}

			FileType type;
			// Enum.TryParse also accepts numeric strings and undefined values, so IsDefined keeps
			// only named FileType members; anything else is rejected.
			if (!Enum.TryParse(ext, true, out type) || !Enum.IsDefined(typeof(FileType), type))
			{
				throw new NotSupportedException("Неподдерживаемый тип файла: " + Path.GetFileName(path));
			}

			// Other files go as bytes to the external worker process, which returns their text or
			// an error.
			ExtProcResponseState resp = RemoteExtProc.DoRequest(0, new ExtProcRequestState(type, File.ReadAllBytes(path), DateTime.Now), 120000);
			if (resp.Error != null)
			{
				// Rethrown with the file name added, keeping the worker's error as the inner
				// exception.
				throw new Exception(Path.GetFileName(path) + ": " + resp.Error.Message, resp.Error);
			}

			return resp.FileText;
		}

		private string _AskText()
		{
			string text = _GetCheckText();
			// An empty text only shows the message; each caller tests Length itself and stops.
			if (text.Length == 0)
			{
				MessageBox.Show(this, "Введите или откройте текст для проверки.", Title);
			}

			return text;
		}

		private static string _ChooseFolder()
		{
			using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
			{
				// Null on cancel; the using block disposes the WinForms dialog.
				return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
			}
		}

		private string _ChooseFile(string filter)
		{
			OpenFileDialog dialog = new OpenFileDialog { Filter = filter };
			// ShowDialog returns bool?, so only an explicit true counts as a choice.
			return dialog.ShowDialog(this) == true ? dialog.FileName : null;
		}

		private void _SaveHtml(string fileName, string html)
		{
			SaveFileDialog dialog = new SaveFileDialog { Filter = "HTML|*.html", FileName = fileName };
			if (dialog.ShowDialog(this) == true)
			{
				// Written as UTF-8, matching the charset the saved pages declare.
				File.WriteAllText(dialog.FileName, html, Encoding.UTF8);
			}
		}

		private void _OpenSitePage(string path)
		{
			if (string.IsNullOrEmpty(_Settings.SiteUrl))
			{
				MessageBox.Show(this, "Адрес сайта не задан в настройках.", Title);
				return;
			}

			// Trimming the trailing slash keeps a single slash before a path that starts with '/';
			// Process.Start hands the address to the system's default handler.
			Process.Start(_Settings.SiteUrl.TrimEnd('/') + path);
		}

		#endregion

		#region View

		private void _ShowTextPanel(bool show)
		{
			// Both the content and its grid column change: a collapsed panel in a star-sized
			// column would still hold its share of width.
			mainTabVertRightGrid.Visibility = mainTabVertSplitter.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
			mainTabHorTopGrid.ColumnDefinitions[2].Width = show ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
			_UpdateViewChecks();
		}

		private void _UpdateViewChecks()
		{
			// Check marks are derived from the layout on every call rather than toggled, so they
			// follow what is shown; the editor and comparer views differ only by the text panel.
			bool textPanel = mainTabVertRightGrid.Visibility == Visibility.Visible;
			editorViewToolStripMenuItem.IsChecked = mainTabControl.SelectedItem == tabEditor && !textPanel;
			comparerViewToolStripMenuItem.IsChecked = mainTabControl.SelectedItem == tabEditor && textPanel;
			pageViewToolStripMenuItem.IsChecked = mainTabControl.SelectedItem == tabPage;
			showCanTextToolStripMenuItem.IsChecked = textPanel;
			showBigToolbarToolStripMenuItem.IsChecked = uiPanel2.Visibility == Visibility.Visible;
			showSmallToolbarToolStripMenuItem.IsChecked = uiPanel1.Visibility == Visibility.Visible;
		}

		private void editorViewToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			mainTabControl.SelectedItem = tabEditor;
			_ShowTextPanel(false);
		}

		private void comparerViewToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			mainTabControl.SelectedItem = tabEditor;
			_ShowTextPanel(true);
		}

		private void pageViewToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			mainTabControl.SelectedItem = tabPage;
			_UpdateViewChecks();
		}

		private void showCanTextToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			_ShowTextPanel(mainTabVertRightGrid.Visibility != Visibility.Visible);
		}

		private void showBigToolbarToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			// The two big-toolbar panels switch together, following uiPanel2's current state.
			uiPanel2.Visibility = uiPanel3.Visibility = uiPanel2.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
			_UpdateViewChecks();
		}

		private void showSmallToolbarToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			// The small-toolbar panels switch together, following uiPanel1's state.
			uiPanel1.Visibility = uiPanel4.Visibility = uiPanel1.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
			_UpdateViewChecks();
		}

		private void mainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// SelectionChanged also bubbles from selectors inside the tabs; only the tab control's
			// own changes update the checks.
			if (e.Source == mainTabControl)
			{
				_UpdateViewChecks();
			}
		}

		#endregion

		#region File

		private void openFileToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			string path = _ChooseFile(DocumentFilter);
			if (path != null)
			{
				// Reading runs on the worker because conversion waits on the external process; the
				// editor is filled through Dispatcher.Invoke.
				_RunWork("Открытие " + Path.GetFileName(path), () =>
				{
					string text = _ReadDocument(path);
					Dispatcher.Invoke(new SimpleDelegate(() => _SetEditorText(text)));
					Log("Открыт файл " + Utility.HtmlEncode(path), HtmlNodeType.Message);
				});
			}
		}

		private void createReportToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			// A report needs a finished check.
			if (_LastResult == null)
			{
				MessageBox.Show(this, "Нет результата проверки для отчета. Сначала проверьте текст.", Title);
				return;
			}

			_SaveHtml("Отчет.html", _LastResult.ReportHtml());
		}

		private void saveJournalToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			_SaveHtml("Журнал.html", _HtmlPage(_Journal.ToString()));
		}

		private void exitToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void PlagiatSearchForm_FormClosing(object sender, CancelEventArgs e)
		{
			// Stops running work before the worker process is shut down; the stop handler never
			// reads its event args.
			stopToolStripMenuItem_Click(stopToolStripMenuItem, null);
			RemoteExtProc.Stop(0);
			if (autosaveToolStripMenuItem.IsChecked)
			{
				// The name carries the closing time to the second, so each autosave gets its own
				// file in the log directory.
				File.WriteAllText(Utility.GetLogDirectory() + "journal_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html", _HtmlPage(_Journal.ToString()), Encoding.UTF8);
			}
		}

		#endregion

		#region Edit

		private void undoToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			editTextRichTextBox.Undo();
		}

		private void redoToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			editTextRichTextBox.Redo();
		}

		private void clearToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			editTextRichTextBox.SelectAll();
			// Replacing a full selection with empty text clears the editor.
			editTextRichTextBox.Selection.Text = "";
		}

		private void cutToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			editTextRichTextBox.Cut();
		}

		private void copyToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			editTextRichTextBox.Copy();
		}

		private void pasteToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			editTextRichTextBox.Paste();
		}

		private void clearAndPasteToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			clearToolStripMenuItem_Click(sender, e);
			editTextRichTextBox.Paste();
		}

		private void pasteAndCheckToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			clearAndPasteToolStripMenuItem_Click(sender, e);
			// Passing the menu item, which has no _CheckModes entry, makes this a Standard check.
			checkToolStripMenuItem_Click(checkToolStripMenuItem, e);
		}

		private void editorContextMenuStrip_Opened(object sender, RoutedEventArgs e)
		{
			// Cut and copy are enabled only when something is selected.
			cutContextToolStripMenuItem.IsEnabled = copyContextToolStripMenuItem.IsEnabled = !editTextRichTextBox.Selection.IsEmpty;
		}

		private void replaceSynToolStripMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
		{
			// SubmenuOpened bubbles from nested items; only the synonym menu's own opening builds
			// the list.
			if (e.OriginalSource != replaceSynToolStripMenuItem)
			{
				return;
			}

			string word = editTextRichTextBox.Selection.Text.Trim();
			string[] synonyms = word.Length > 0 ? Synonyms.Find(word) : new string[0];
			foreach (string synonym in synonyms)
			{
				MenuItem item = new MenuItem { Header = synonym };
				// Each item replaces the current selection with its synonym; foreach gives a fresh
				// variable per pass, so every item keeps its own word.
				item.Click += (s, args) => editTextRichTextBox.Selection.Text = synonym;
				// Inserted before the last item, which stays at the end; SubmenuClosed removes
				// everything above it.
				replaceSynToolStripMenuItem.Items.Insert(replaceSynToolStripMenuItem.Items.Count - 1, item);
			}

			if (synonyms.Length == 0)
			{
				// A disabled note tells the user either to select a word or that none was found.
				replaceSynToolStripMenuItem.Items.Insert(0, new MenuItem { Header = word.Length > 0 ? "Синонимы не найдены" : "Выделите слово", IsEnabled = false });
			}
		}

		private void replaceSynToolStripMenuItem_SubmenuClosed(object sender, RoutedEventArgs e)
		{
			// Removes the items added on opening, keeping only the last, fixed one.
			while (replaceSynToolStripMenuItem.Items.Count > 1)
			{
				replaceSynToolStripMenuItem.Items.RemoveAt(0);
			}
		}

		private void installSynToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			string path = _ChooseFile("Словарь синонимов|*.txt");
			if (path != null)
			{
				Synonyms.Load(path);
				Log("Установлен словарь синонимов " + Utility.HtmlEncode(path), HtmlNodeType.Message);
			}
		}

		private void goToolStripButton_Click(object sender, RoutedEventArgs e)
		{
			if (urlToolStripTextBox.Text.Trim().Length > 0)
			{
				// Browser mode goes on first, so a check reads the page being loaded.
				editModeBrowser.IsChecked = true;
				editWebBrowser.Navigate(urlToolStripTextBox.Text.Trim());
			}
		}

		private void editMode_Checked(object sender, RoutedEventArgs e)
		{
			bool browser = editModeBrowser.IsChecked == true;
			editWebBrowserHost.Visibility = browser ? Visibility.Visible : Visibility.Collapsed;
			editTextRichTextBox.Visibility = browser ? Visibility.Collapsed : Visibility.Visible;
		}

		private void PlagiatSearchForm_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Caught in the preview phase, before the focused control sees the key; F5 runs a
			// Standard check.
			if (e.Key == Key.F5)
			{
				checkToolStripMenuItem_Click(checkToolStripMenuItem, e);
			}
			else if (e.Key == Key.Escape)
			{
				stopToolStripMenuItem_Click(stopToolStripMenuItem, e);
			}
			else if (e.Key == Key.O && Keyboard.Modifiers == ModifierKeys.Control)
			{
				openFileToolStripMenuItem_Click(openFileToolStripMenuItem, e);
			}
			else
			{
				// Other keys stay unhandled, so controls still receive them.
				return;
			}

			e.Handled = true;
		}

		#endregion

		#region Operations

		private void checkToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			CheckMode mode;
			if (!_CheckModes.TryGetValue(sender, out mode))
			{
				mode = CheckMode.Standard;
			}

			// Read here on the window's thread, since the worker cannot touch controls.
			string text = _AskText();
			if (text.Length > 0)
			{
				// Created before _RunWork, so _Checker is already set when the worker starts.
				TextChecker checker = _NewChecker();
				_RunWork("Проверка текста", () => _ShowResult(checker.Check(text, mode)));
			}
		}

		private void stopToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			_StopRequested = true;
			// A local copy, since the worker may null _Checker between the test and the call.
			TextChecker checker = _Checker;
			if (checker != null)
			{
				// Ends the current search or comparison early; _StopRequested ends the form's own
				// loops.
				checker.Stop();
			}
		}

		private void packetCheckToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog { Filter = DocumentFilter, Multiselect = true };
			if (dialog.ShowDialog(this) != true)
			{
				return;
			}

			TextChecker checker = _NewChecker();
			_RunWork("Пакетная проверка", () =>
			{
				foreach (string path in dialog.FileNames)
				{
					// Checked between files; checker.Stop also cuts short the file in progress,
					// whose partial result is still shown.
					if (_StopRequested)
					{
						break;
					}

					try
					{
						CheckResult result = checker.Check(_ReadDocument(path), CheckMode.Standard);
						Log(Utility.HtmlEncode(Path.GetFileName(path)) + ": уникальность " + result.Uniqueness.ToString("0.#") + "%", HtmlNodeType.Result);
						// Each result replaces the previous one on screen, so the last file's
						// result stays shown and feeds the report.
						_ShowResult(result);
					}
					catch (Exception err)
					{
						// A failing file is logged and skipped, and the batch goes on.
						Log(Utility.HtmlEncode(Path.GetFileName(path) + ": " + err.Message), HtmlNodeType.Error);
					}
				}
			});
		}

		private void siteCheckToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			string url = urlToolStripTextBox.Text.Trim();
			if (url.Length == 0)
			{
				MessageBox.Show(this, "Введите адрес страницы в поле «Адрес».", Title);
				return;
			}

			TextChecker checker = _NewChecker();
			// CheckSite ignores the page's own host, so the page cannot count as its own source.
			_RunWork("Проверка сайта", () => _ShowResult(checker.CheckSite(url, CheckMode.Standard)));
		}

		/// <summary>
		/// The documents of a folder, read one by one as the comparison asks for them.
		/// </summary>
		private IEnumerable<KeyValuePair<string, string>> _ReadFolder(string folder)
		{
			// An iterator: Compare pulls files one at a time, so after a stop the remaining files
			// are never read.
			foreach (string path in Directory.GetFiles(folder))
			{
				string text = null;
				try
				{
					text = _ReadDocument(path);
				}
				catch (Exception err)
				{
					// Unreadable files are logged as warnings and skipped.
					Log(Utility.HtmlEncode(err.Message), HtmlNodeType.Warning);
				}

				if (text != null)
				{
					// The full path becomes the source's name in the result.
					yield return new KeyValuePair<string, string>(path, text);
				}
			}
		}

		private void localCheckToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			string text = _AskText();
			// A folder is asked for only after a non-empty text.
			string folder = text.Length > 0 ? _ChooseFolder() : null;
			if (folder != null)
			{
				TextChecker checker = _NewChecker();
				_RunWork("Локальная проверка", () => _ShowResult(checker.Compare(text, _ReadFolder(folder), CheckMode.Standard)));
			}
		}

		private void mySqlCheckToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			string text = _AskText();
			if (text.Length > 0)
			{
				TextChecker checker = _NewChecker();
				// Rows are loaded on the worker, using the connection string and query from
				// settings.
				_RunWork("Проверка по базе MySQL", () =>
					_ShowResult(checker.Compare(text, MySqlTexts.Load(_Settings.MySqlConnectionString, _Settings.MySqlQuery), CheckMode.Standard)));
			}
		}

		private void compareTextsToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			string text = _AskText();
			string path = text.Length > 0 ? _ChooseFile(DocumentFilter) : null;
			if (path != null)
			{
				TextChecker checker = _NewChecker();
				// The chosen file is read on the worker and compared as the only source, named by
				// its path.
				_RunWork("Сравнение текстов", () =>
					_ShowResult(checker.Compare(text, new Dictionary<string, string> { { path, _ReadDocument(path) } }, CheckMode.Standard)));
			}
		}

		private void seoServiceToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			string text = _AskText();
			if (text.Length > 0)
			{
				// Runs on the window's thread with no worker; the analysis goes straight to the
				// journal.
				Log(SeoAnalyzer.Analyze(text), HtmlNodeType.Result);
				// Index 2 is the journal tab, the same one _SetTexts names by index.
				mainTabControl.SelectedIndex = 2;
			}
		}

		/// <summary>
		/// Describes each picture of a folder through the worker, then compares every pair and lists
		/// the duplicates.
		/// </summary>
		private void findDupImagesToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			string folder = _ChooseFolder();
			if (folder == null)
			{
				return;
			}

			_RunWork("Поиск дубликатов изображений", () =>
			{
				List<string> images = new List<string>();
				// Files are picked by extension, then described by the worker process; only those
				// it recognises take part in the comparison.
				foreach (string path in Directory.GetFiles(folder).Where(p => ImageExtensions.Contains(Path.GetExtension(p).ToLowerInvariant())))
				{
					ExtProcResponseState info = RemoteExtProc.DoRequest(0, new ExtProcRequestState(path, DateTime.Now), 60000);
					if (info.Error == null && info.ImgFormat != ImageFinderFormat.Unknown)
					{
						images.Add(path);
						Log(Utility.HtmlEncode(Path.GetFileName(path)) + ": " + info.ImgFormat + ", " + info.ImgWidth + "×" + info.ImgHeight, HtmlNodeType.Message);
					}
				}

				int duplicates = 0;
				// Every pair i < j is compared once: n images need n(n-1)/2 requests, so 5 images
				// need 10. The first pass above does not check for a stop.
				for (int i = 0; i < images.Count && !_StopRequested; i++)
				{
					// Progress follows the outer index: 4 images show 0, 25, 50 and 75.
					Dispatcher.BeginInvoke(new SetValueDelegate(_SetProgress), 100 * i / images.Count);
					for (int j = i + 1; j < images.Count && !_StopRequested; j++)
					{
						ExtProcResponseState resp;
						// Both bitmaps are disposed as soon as the request returns, releasing
						// their files before the next pair.
						using (Bitmap img1 = new Bitmap(images[i]))
						using (Bitmap img2 = new Bitmap(images[j]))
						{
							resp = RemoteExtProc.DoRequest(0, new ExtProcRequestState(img1, img2, images[j], DateTime.Now), 60000);
						}

						// A failed comparison counts as no match.
						if (resp.Error == null && resp.IsMatch)
						{
							duplicates++;
							Log("Дубликаты: " + Utility.HtmlEncode(images[i] + " — " + images[j]), HtmlNodeType.Result);
						}
					}
				}

				Log("Найдено пар дубликатов: " + duplicates, HtmlNodeType.Result);
			});
		}

		private void settingsToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			// Settings are written to disk only when the dialog is confirmed.
			if (new SettingsWindow(_Settings) { Owner = this }.ShowDialog() == true)
			{
				_Settings.Save(Core.Settings.DefaultPath);
			}
		}

		#endregion

		#region Extra and Help

		private void prisariaLinkLabel_Click(object sender, RoutedEventArgs e)
		{
			// Site pages are opened by appending a path to the configured site address.
			_OpenSitePage("/");
		}

		private void onlineCheckToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			_OpenSitePage("/online");
		}

		private void extensionsToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			_OpenSitePage("/extensions");
		}

		private void forumToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			_OpenSitePage("/forum");
		}

		private void activateToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			_OpenSitePage("/activation");
		}

		private void faqToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			_OpenSitePage("/faq");
		}

		private void aboutToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			// Name and version come from the running assembly.
			AssemblyName name = Assembly.GetExecutingAssembly().GetName();
			MessageBox.Show(this, name.Name + "\nВерсия " + name.Version + "\n\nПоиск заимствований в текстах.", "О программе");
		}

		private void checkUpdateToolStripMenuItem_Click(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrEmpty(_Settings.UpdateUrl))
			{
				MessageBox.Show(this, "Адрес обновлений не задан в настройках.", Title);
				return;
			}

			// Copied on the window's thread before the worker starts.
			string url = _Settings.UpdateUrl;
			_RunWork("Проверка обновлений", () =>
			{
				CheckUpdateEventArgs args = CheckUpdateEventArgs.Check(url, Assembly.GetExecutingAssembly().GetName().Version,
				                                                       AppDomain.CurrentDomain.BaseDirectory, Process.GetCurrentProcess().Id);
				// Handed back through Invoke because the follow-up shows message boxes.
				Dispatcher.Invoke(new CheckUpdateDelegate(_CheckUpdateFinished), args);
			});
		}

		private void _CheckUpdateFinished(CheckUpdateEventArgs e)
		{
			if (!e.UpdateAvailable)
			{
				MessageBox.Show(this, "У вас последняя версия программы.", Title);
			}
			else if (MessageBox.Show(this, "Доступна версия " + e.NewVersion + ". Установить обновление? Программа будет перезапущена.", Title,
			                         MessageBoxButton.YesNo) == MessageBoxResult.Yes)
			{
				Process.Start(e.UpdaterPath, e.UpdaterArguments);
			}
		}

		#endregion

		#region Journal

		private void clearJournalToolStripButton_Click(object sender, RoutedEventArgs e)
		{
			// Clears the stored nodes and the page together, keeping them in step.
			_Journal.Clear();
			journalWebBrowser.DocumentText = _HtmlPage("");
		}

		/// <summary>
		/// Links in the journal (sources of a check) open on the page tab instead of replacing the
		/// journal.
		/// </summary>
		private void journalWebBrowser_Navigating(object sender, System.Windows.Forms.WebBrowserNavigatingEventArgs e)
		{
			// http, https and file links are cancelled in the journal and opened on the page tab
			// instead, so the journal stays in place; other schemes go on as usual.
			if (e.Url.Scheme.StartsWith("http") || e.Url.Scheme == "file")
			{
				e.Cancel = true;
				_PageNavigation.ResetOffsets();
				webBrowserPage.Navigate(e.Url);
				mainTabControl.SelectedItem = tabPage;
			}
		}

		#endregion
	}
}
