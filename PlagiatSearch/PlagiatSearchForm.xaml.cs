/*
 * Builds the main plagiarism-check window's WPF element tree in code. InitializeComponent creates
 * the menus, four toolbar panels, three tabs (editor, page and journal) and a status strip, and
 * wires click handlers as it goes. Every control field stays null until InitializeComponent has
 * run. CreateMenu and CreateToolStrip are the two helpers that assemble items in argument order.
 * The private delegates and structs hold cross-thread call signatures, page identities, and
 * UserBrowserNavigation, which steps through yellow-highlighted spans in a hosted WinForms
 * WebBrowser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms.Integration;
using PelleVik.PlagiatSearch.Core;

namespace PelleVik.PlagiatSearch {
	public partial class PlagiatSearchForm : Window {
		#region Layout

		/// <summary>
		/// Docked at the top first, so it sits above the link text, the menu bar and all toolbars
		/// in the root DockPanel.
		/// </summary>
		internal Controls.WindowsCaptionChrome titleBar;
		internal TextBlock prisariaLinkLabelText;
		internal Hyperlink prisariaLinkLabel;
		internal Run prisariaLinkLabelRun;

		/// <summary>
		/// Holds six top-level menus in this order: File, Edit, View, Operations, Extra and Help.
		/// </summary>
		internal Menu menuBar;
		internal MenuItem fileToolStripMenuItem;
		internal MenuItem openFileToolStripMenuItem;
		internal MenuItem createReportToolStripMenuItem;
		internal MenuItem saveJournalToolStripMenuItem;
		internal MenuItem autosaveToolStripMenuItem;
		internal MenuItem exitToolStripMenuItem;
		internal MenuItem editToolStripMenuItem;
		internal MenuItem undoToolStripMenuItem;
		internal MenuItem redoToolStripMenuItem;
		internal MenuItem clearToolStripMenuItem;
		internal MenuItem cutToolStripMenuItem;
		internal MenuItem copyToolStripMenuItem;
		internal MenuItem pasteToolStripMenuItem;
		internal MenuItem viewToolStripMenuItem;
		internal MenuItem editorViewToolStripMenuItem;
		internal MenuItem comparerViewToolStripMenuItem;
		internal MenuItem pageViewToolStripMenuItem;
		internal MenuItem showCanTextToolStripMenuItem;
		internal MenuItem showBigToolbarToolStripMenuItem;
		internal MenuItem showSmallToolbarToolStripMenuItem;
		internal MenuItem operationToolStripMenuItem;
		/// <summary>
		/// This item and the express, deep and rewrite items all share
		/// checkToolStripMenuItem_Click, so that handler can tell the four apart only by its
		/// sender.
		/// </summary>
		internal MenuItem checkToolStripMenuItem;
		internal MenuItem expressCheckToolStripMenuItem;
		internal MenuItem deepCheckToolStripMenuItem;
		internal MenuItem rewriteCheckToolStripMenuItem;
		internal MenuItem packetCheckToolStripMenuItem;
		internal MenuItem siteCheckToolStripMenuItem;
		internal MenuItem localCheckToolStripMenuItem;
		internal MenuItem mySqlCheckToolStripMenuItem;
		internal MenuItem stopToolStripMenuItem;
		internal MenuItem onlineCheckToolStripMenuItem;
		internal MenuItem seoServiceToolStripMenuItem;
		internal MenuItem compareTextsToolStripMenuItem;
		internal MenuItem findDupImagesToolStripMenuItem;
		internal MenuItem settingsToolStripMenuItem;
		internal MenuItem extraToolStripMenuItem;
		internal MenuItem extensionsToolStripMenuItem;
		internal MenuItem helpToolStripMenuItem;
		internal MenuItem checkUpdateToolStripMenuItem;
		internal MenuItem forumToolStripMenuItem;
		internal MenuItem activateToolStripMenuItem;
		internal MenuItem faqToolStripMenuItem;
		internal MenuItem aboutToolStripMenuItem;

		internal Border uiPanel1;
		internal Controls.ToolButton openFileToolStripButton;
		internal Controls.ToolButton clearToolStripButton;
		internal Controls.ToolButton copyToolStripButton;
		internal Controls.ToolButton cutToolStripButton;
		internal Controls.ToolButton pasteToolStripButton;
		internal Controls.ToolButton settingsToolStripButton;
		internal Controls.ToolButton aboutToolStripButton;

		internal Border uiPanel2;
		internal Controls.BigButton standartCheckBigButton;
		internal Controls.BigButton expressCheckBigButton;
		internal Controls.BigButton deepCheckBigButton;
		internal Controls.BigButton rewriteCheckBigButton;
		internal Controls.BigButton packetCheckBigButton;
		internal Controls.BigButton siteCheckBigButton;
		internal Controls.BigButton seoCheckBigButton;
		internal Controls.BigButton photoCheckBigButton;

		/// <summary>
		/// The check and stop buttons are docked left, and ignoreDomainsTextBox is added last.
		/// DockPanel fills with its last child by default, so the text box takes the remaining
		/// width.
		/// </summary>
		internal DockPanel uiPanel3;
		internal Controls.BigButton checkToolStripButton;
		internal Controls.ToolButton stopToolStripButton;
		internal TextBox ignoreDomainsTextBox;

		/// <summary>
		/// Uses the same layout as uiPanel3: the button strip docks left and ignoreDomainsTextBox2,
		/// added last, fills the rest.
		/// </summary>
		internal DockPanel uiPanel4;
		internal Controls.ToolButton checkToolStripMenuItem2;
		internal Controls.ToolButton expressCheckToolStripMenuItem2;
		internal Controls.ToolButton deepCheckToolStripMenuItem2;
		internal Controls.ToolButton rewriteCheckToolStripMenuItem2;
		internal Controls.ToolButton stopToolStripMenuItem2;
		internal Controls.ToolButton packetCheckToolStripMenuItem2;
		internal Controls.ToolButton siteCheckToolStripMenuItem2;
		internal Controls.ToolButton localCheckToolStripMenuItem2;
		internal Controls.ToolButton mySqlCheckToolStripMenuItem2;
		internal Controls.ToolButton seoServiceToolStripMenuItem2;
		internal Controls.ToolButton compareTextsToolStripMenuItem2;
		internal Controls.ToolButton findDupImagesToolStripMenuItem2;
		internal Controls.ToolButton settingsToolStripMenuItem2;
		internal TextBox ignoreDomainsTextBox2;

		/// <summary>
		/// Added to the root DockPanel after every docked element, so as the last child it fills
		/// the space left between the top panels and the bottom status strip.
		/// </summary>
		internal Grid workArea;
		internal TabControl mainTabControl;

		/// <summary>
		/// Added first to mainTabControl, so it is tab index 0.
		/// </summary>
		internal TabItem tabEditor;
		internal TextBlock toolStripLabel2;
		internal Controls.TextBoxWatermark urlToolStripTextBox;
		internal Controls.ToolButton goToolStripButton;
		internal Controls.ToolButton cancelToolStripButton;
		/// <summary>
		/// Has three columns: star, Auto and star. The 5-pixel splitter in the Auto middle column
		/// resizes the two star columns on either side of it.
		/// </summary>
		internal Grid mainTabHorTopGrid;
		/// <summary>
		/// The text mode strip goes in the Auto row 0. editWebBrowserHost and editTextRichTextBox
		/// are both placed in row 1, so they share the same cell and overlap.
		/// </summary>
		internal Grid mainTabVertLeftGrid;
		internal Label editTextToolStripLabel;
		internal Controls.CustomRadioButton editModeText;
		internal Controls.CustomRadioButton editModeBrowser;
		/// <summary>
		/// Created empty here, since no Child is assigned in InitializeComponent.
		/// </summary>
		internal WindowsFormsHost editWebBrowserHost;
		internal RichTextBox editTextRichTextBox;
		/// <summary>
		/// Attached only to editTextRichTextBox. Its clear, cut, copy and paste items reuse the
		/// handlers of the main Edit menu items.
		/// </summary>
		internal ContextMenu editorContextMenuStrip;
		internal MenuItem clearContextToolStripMenuItem;
		internal MenuItem clearAndPasteToolStripMenuItem;
		internal MenuItem pasteAndCheckToolStripMenuItem;
		internal MenuItem cutContextToolStripMenuItem;
		internal MenuItem copyContextToolStripMenuItem;
		internal MenuItem pasteContextToolStripMenuItem;
		internal Separator replaceSynToolStripSeparator;
		/// <summary>
		/// Built through CreateMenu with installSynToolStripMenuItem as its single child, so it
		/// opens a submenu and raises SubmenuOpened and SubmenuClosed.
		/// </summary>
		internal MenuItem replaceSynToolStripMenuItem;
		internal MenuItem installSynToolStripMenuItem;
		internal GridSplitter mainTabVertSplitter;
		internal Grid mainTabVertRightGrid;
		internal Label plainTextToolStripLabel;
		internal Controls.UsualButton canTextOffToolStripButton;
		internal WindowsFormsHost plainTextWebBrowserHost;

		/// <summary>
		/// Second tab, index 1.
		/// </summary>
		internal TabItem tabPage;
		/// <summary>
		/// Needs a fixed width because a horizontal StackPanel measures its children with unlimited
		/// width, and a ProgressBar has no content size to fall back on.
		/// </summary>
		internal ProgressBar progressDownloadToolStripProgressBar;
		internal Controls.ToolButton stopDownloadToolStripButton;
		internal Label webPageStatusToolStripLabel;
		internal Controls.ToolButton scrollToFirstToolStripButton;
		internal Controls.ToolButton ScrollToPreviousToolStripButton;
		internal Controls.ToolButton scrollToNextToolStripButton;
		internal Controls.ToolButton scrollToLastToolStripButton;
		internal WindowsFormsHost webBrowserPageHost;

		/// <summary>
		/// The journal tab is only a local variable, tabJournal, and is never stored in a field, so
		/// code can reach it only as mainTabControl.Items[2].
		/// </summary>
		internal Label toolStripLabel1;
		internal Controls.CustomCheckBox autoScrollJournal;
		internal Controls.UsualButton clearJournalToolStripButton;
		internal WindowsFormsHost journalWebBrowserHost;

		/// <summary>
		/// Also given a fixed width of 150 for the same StackPanel reason. Its status strip is
		/// docked at the bottom and added before workArea, so the fill does not take its space.
		/// </summary>
		internal ProgressBar totalProcessProgressBar;
		internal TextBlock totalProcessLabel;
		internal TextBlock curDocumentLabel;

		/// <summary>
		/// Создает элементы окна и подключает обработчики их событий.
		/// </summary>
		private void InitializeComponent()
		{
			PreviewKeyDown += PlagiatSearchForm_PreviewKeyDown;
			Closing += PlagiatSearchForm_FormClosing;

			titleBar = new Controls.WindowsCaptionChrome();

			prisariaLinkLabelRun = new Run();
			prisariaLinkLabel = new Hyperlink(prisariaLinkLabelRun);
			prisariaLinkLabel.Click += prisariaLinkLabel_Click;
			prisariaLinkLabelText = new TextBlock(prisariaLinkLabel);

			// Top-level menus are built last, after their child items, because CreateMenu only
			// takes existing items.

			// Меню "Файл"
			openFileToolStripMenuItem = new MenuItem();
			openFileToolStripMenuItem.Click += openFileToolStripMenuItem_Click;
			createReportToolStripMenuItem = new MenuItem();
			createReportToolStripMenuItem.Click += createReportToolStripMenuItem_Click;
			saveJournalToolStripMenuItem = new MenuItem();
			saveJournalToolStripMenuItem.Click += saveJournalToolStripMenuItem_Click;
			autosaveToolStripMenuItem = new MenuItem();
			exitToolStripMenuItem = new MenuItem();
			exitToolStripMenuItem.Click += exitToolStripMenuItem_Click;
			fileToolStripMenuItem = CreateMenu(openFileToolStripMenuItem, createReportToolStripMenuItem,
			                                   saveJournalToolStripMenuItem, autosaveToolStripMenuItem,
			                                   exitToolStripMenuItem);

			// Меню "Правка"
			undoToolStripMenuItem = new MenuItem();
			undoToolStripMenuItem.Click += undoToolStripMenuItem_Click;
			redoToolStripMenuItem = new MenuItem();
			redoToolStripMenuItem.Click += redoToolStripMenuItem_Click;
			clearToolStripMenuItem = new MenuItem();
			clearToolStripMenuItem.Click += clearToolStripMenuItem_Click;
			cutToolStripMenuItem = new MenuItem();
			cutToolStripMenuItem.Click += cutToolStripMenuItem_Click;
			copyToolStripMenuItem = new MenuItem();
			copyToolStripMenuItem.Click += copyToolStripMenuItem_Click;
			pasteToolStripMenuItem = new MenuItem();
			pasteToolStripMenuItem.Click += pasteToolStripMenuItem_Click;
			editToolStripMenuItem = CreateMenu(undoToolStripMenuItem, redoToolStripMenuItem, clearToolStripMenuItem,
			                                   cutToolStripMenuItem, copyToolStripMenuItem, pasteToolStripMenuItem);

			// Меню "Вид"
			editorViewToolStripMenuItem = new MenuItem();
			editorViewToolStripMenuItem.Click += editorViewToolStripMenuItem_Click;
			comparerViewToolStripMenuItem = new MenuItem();
			comparerViewToolStripMenuItem.Click += comparerViewToolStripMenuItem_Click;
			pageViewToolStripMenuItem = new MenuItem();
			pageViewToolStripMenuItem.Click += pageViewToolStripMenuItem_Click;
			showCanTextToolStripMenuItem = new MenuItem();
			showCanTextToolStripMenuItem.Click += showCanTextToolStripMenuItem_Click;
			showBigToolbarToolStripMenuItem = new MenuItem();
			showBigToolbarToolStripMenuItem.Click += showBigToolbarToolStripMenuItem_Click;
			showSmallToolbarToolStripMenuItem = new MenuItem();
			showSmallToolbarToolStripMenuItem.Click += showSmallToolbarToolStripMenuItem_Click;
			viewToolStripMenuItem = CreateMenu(editorViewToolStripMenuItem, comparerViewToolStripMenuItem,
			                                   pageViewToolStripMenuItem, showCanTextToolStripMenuItem,
			                                   showBigToolbarToolStripMenuItem, showSmallToolbarToolStripMenuItem);

			// Меню "Операции"
			checkToolStripMenuItem = new MenuItem();
			checkToolStripMenuItem.Click += checkToolStripMenuItem_Click;
			expressCheckToolStripMenuItem = new MenuItem();
			expressCheckToolStripMenuItem.Click += checkToolStripMenuItem_Click;
			deepCheckToolStripMenuItem = new MenuItem();
			deepCheckToolStripMenuItem.Click += checkToolStripMenuItem_Click;
			rewriteCheckToolStripMenuItem = new MenuItem();
			rewriteCheckToolStripMenuItem.Click += checkToolStripMenuItem_Click;
			packetCheckToolStripMenuItem = new MenuItem();
			packetCheckToolStripMenuItem.Click += packetCheckToolStripMenuItem_Click;
			siteCheckToolStripMenuItem = new MenuItem();
			siteCheckToolStripMenuItem.Click += siteCheckToolStripMenuItem_Click;
			localCheckToolStripMenuItem = new MenuItem();
			localCheckToolStripMenuItem.Click += localCheckToolStripMenuItem_Click;
			mySqlCheckToolStripMenuItem = new MenuItem();
			mySqlCheckToolStripMenuItem.Click += mySqlCheckToolStripMenuItem_Click;
			stopToolStripMenuItem = new MenuItem();
			stopToolStripMenuItem.Click += stopToolStripMenuItem_Click;
			onlineCheckToolStripMenuItem = new MenuItem();
			onlineCheckToolStripMenuItem.Click += onlineCheckToolStripMenuItem_Click;
			seoServiceToolStripMenuItem = new MenuItem();
			seoServiceToolStripMenuItem.Click += seoServiceToolStripMenuItem_Click;
			compareTextsToolStripMenuItem = new MenuItem();
			compareTextsToolStripMenuItem.Click += compareTextsToolStripMenuItem_Click;
			findDupImagesToolStripMenuItem = new MenuItem();
			findDupImagesToolStripMenuItem.Click += findDupImagesToolStripMenuItem_Click;
			settingsToolStripMenuItem = new MenuItem();
			settingsToolStripMenuItem.Click += settingsToolStripMenuItem_Click;
			operationToolStripMenuItem = CreateMenu(checkToolStripMenuItem, expressCheckToolStripMenuItem,
			                                        deepCheckToolStripMenuItem, rewriteCheckToolStripMenuItem,
			                                        packetCheckToolStripMenuItem, siteCheckToolStripMenuItem,
			                                        localCheckToolStripMenuItem, mySqlCheckToolStripMenuItem,
			                                        stopToolStripMenuItem, onlineCheckToolStripMenuItem,
			                                        seoServiceToolStripMenuItem, compareTextsToolStripMenuItem,
			                                        findDupImagesToolStripMenuItem, settingsToolStripMenuItem);

			// Меню "Дополнительно"
			extensionsToolStripMenuItem = new MenuItem();
			extensionsToolStripMenuItem.Click += extensionsToolStripMenuItem_Click;
			extraToolStripMenuItem = CreateMenu(extensionsToolStripMenuItem);

			// Меню "Помощь"
			checkUpdateToolStripMenuItem = new MenuItem();
			checkUpdateToolStripMenuItem.Click += checkUpdateToolStripMenuItem_Click;
			forumToolStripMenuItem = new MenuItem();
			forumToolStripMenuItem.Click += forumToolStripMenuItem_Click;
			activateToolStripMenuItem = new MenuItem();
			activateToolStripMenuItem.Click += activateToolStripMenuItem_Click;
			faqToolStripMenuItem = new MenuItem();
			faqToolStripMenuItem.Click += faqToolStripMenuItem_Click;
			aboutToolStripMenuItem = new MenuItem();
			aboutToolStripMenuItem.Click += aboutToolStripMenuItem_Click;
			helpToolStripMenuItem = CreateMenu(checkUpdateToolStripMenuItem, forumToolStripMenuItem,
			                                   activateToolStripMenuItem, faqToolStripMenuItem, aboutToolStripMenuItem);

			menuBar = new Menu();
			menuBar.Items.Add(fileToolStripMenuItem);
			menuBar.Items.Add(editToolStripMenuItem);
			menuBar.Items.Add(viewToolStripMenuItem);
			menuBar.Items.Add(operationToolStripMenuItem);
			menuBar.Items.Add(extraToolStripMenuItem);
			menuBar.Items.Add(helpToolStripMenuItem);

			// Малая панель инструментов
			openFileToolStripButton = new Controls.ToolButton();
			clearToolStripButton = new Controls.ToolButton();
			copyToolStripButton = new Controls.ToolButton();
			cutToolStripButton = new Controls.ToolButton();
			pasteToolStripButton = new Controls.ToolButton();
			settingsToolStripButton = new Controls.ToolButton();
			aboutToolStripButton = new Controls.ToolButton();
			uiPanel1 = new Border();
			uiPanel1.Child = CreateToolStrip(openFileToolStripButton, clearToolStripButton, copyToolStripButton,
			                                 cutToolStripButton, pasteToolStripButton, settingsToolStripButton,
			                                 aboutToolStripButton);

			// Большая панель инструментов
			standartCheckBigButton = new Controls.BigButton();
			expressCheckBigButton = new Controls.BigButton();
			deepCheckBigButton = new Controls.BigButton();
			rewriteCheckBigButton = new Controls.BigButton();
			packetCheckBigButton = new Controls.BigButton();
			siteCheckBigButton = new Controls.BigButton();
			seoCheckBigButton = new Controls.BigButton();
			photoCheckBigButton = new Controls.BigButton();
			uiPanel2 = new Border();
			uiPanel2.Child = CreateToolStrip(standartCheckBigButton, expressCheckBigButton, deepCheckBigButton,
			                                 rewriteCheckBigButton, packetCheckBigButton, siteCheckBigButton,
			                                 seoCheckBigButton, photoCheckBigButton);

			checkToolStripButton = new Controls.BigButton();
			stopToolStripButton = new Controls.ToolButton();
			ignoreDomainsTextBox = new TextBox();
			uiPanel3 = new DockPanel();
			DockPanel.SetDock(checkToolStripButton, Dock.Left);
			DockPanel.SetDock(stopToolStripButton, Dock.Left);
			uiPanel3.Children.Add(checkToolStripButton);
			uiPanel3.Children.Add(stopToolStripButton);
			uiPanel3.Children.Add(ignoreDomainsTextBox);

			checkToolStripMenuItem2 = new Controls.ToolButton();
			expressCheckToolStripMenuItem2 = new Controls.ToolButton();
			deepCheckToolStripMenuItem2 = new Controls.ToolButton();
			rewriteCheckToolStripMenuItem2 = new Controls.ToolButton();
			stopToolStripMenuItem2 = new Controls.ToolButton();
			packetCheckToolStripMenuItem2 = new Controls.ToolButton();
			siteCheckToolStripMenuItem2 = new Controls.ToolButton();
			localCheckToolStripMenuItem2 = new Controls.ToolButton();
			mySqlCheckToolStripMenuItem2 = new Controls.ToolButton();
			seoServiceToolStripMenuItem2 = new Controls.ToolButton();
			compareTextsToolStripMenuItem2 = new Controls.ToolButton();
			findDupImagesToolStripMenuItem2 = new Controls.ToolButton();
			settingsToolStripMenuItem2 = new Controls.ToolButton();
			ignoreDomainsTextBox2 = new TextBox();
			StackPanel uiPanel4Strip = CreateToolStrip(checkToolStripMenuItem2, expressCheckToolStripMenuItem2,
			                                           deepCheckToolStripMenuItem2, rewriteCheckToolStripMenuItem2,
			                                           stopToolStripMenuItem2, packetCheckToolStripMenuItem2,
			                                           siteCheckToolStripMenuItem2, localCheckToolStripMenuItem2,
			                                           mySqlCheckToolStripMenuItem2, seoServiceToolStripMenuItem2,
			                                           compareTextsToolStripMenuItem2, findDupImagesToolStripMenuItem2,
			                                           settingsToolStripMenuItem2);
			uiPanel4 = new DockPanel();
			DockPanel.SetDock(uiPanel4Strip, Dock.Left);
			uiPanel4.Children.Add(uiPanel4Strip);
			uiPanel4.Children.Add(ignoreDomainsTextBox2);

			// Вкладка "Редактор"
			toolStripLabel2 = new TextBlock();
			urlToolStripTextBox = new Controls.TextBoxWatermark();
			goToolStripButton = new Controls.ToolButton();
			cancelToolStripButton = new Controls.ToolButton();
			StackPanel editorToolStrip = CreateToolStrip(toolStripLabel2, urlToolStripTextBox, goToolStripButton,
			                                             cancelToolStripButton);

			editTextToolStripLabel = new Label();
			editModeText = new Controls.CustomRadioButton();
			editModeBrowser = new Controls.CustomRadioButton();
			StackPanel editModeToolStrip = CreateToolStrip(editTextToolStripLabel, editModeText, editModeBrowser);
			editWebBrowserHost = new WindowsFormsHost();

			clearContextToolStripMenuItem = new MenuItem();
			clearContextToolStripMenuItem.Click += clearToolStripMenuItem_Click;
			clearAndPasteToolStripMenuItem = new MenuItem();
			clearAndPasteToolStripMenuItem.Click += clearAndPasteToolStripMenuItem_Click;
			pasteAndCheckToolStripMenuItem = new MenuItem();
			pasteAndCheckToolStripMenuItem.Click += pasteAndCheckToolStripMenuItem_Click;
			cutContextToolStripMenuItem = new MenuItem();
			cutContextToolStripMenuItem.Click += cutToolStripMenuItem_Click;
			copyContextToolStripMenuItem = new MenuItem();
			copyContextToolStripMenuItem.Click += copyToolStripMenuItem_Click;
			pasteContextToolStripMenuItem = new MenuItem();
			pasteContextToolStripMenuItem.Click += pasteToolStripMenuItem_Click;
			replaceSynToolStripSeparator = new Separator();
			installSynToolStripMenuItem = new MenuItem();
			replaceSynToolStripMenuItem = CreateMenu(installSynToolStripMenuItem);
			replaceSynToolStripMenuItem.SubmenuOpened += replaceSynToolStripMenuItem_SubmenuOpened;
			replaceSynToolStripMenuItem.SubmenuClosed += replaceSynToolStripMenuItem_SubmenuClosed;

			editorContextMenuStrip = new ContextMenu();
			editorContextMenuStrip.Opened += editorContextMenuStrip_Opened;
			editorContextMenuStrip.Items.Add(clearContextToolStripMenuItem);
			editorContextMenuStrip.Items.Add(clearAndPasteToolStripMenuItem);
			editorContextMenuStrip.Items.Add(pasteAndCheckToolStripMenuItem);
			editorContextMenuStrip.Items.Add(cutContextToolStripMenuItem);
			editorContextMenuStrip.Items.Add(copyContextToolStripMenuItem);
			editorContextMenuStrip.Items.Add(pasteContextToolStripMenuItem);
			editorContextMenuStrip.Items.Add(replaceSynToolStripSeparator);
			editorContextMenuStrip.Items.Add(replaceSynToolStripMenuItem);

			editTextRichTextBox = new RichTextBox();
			editTextRichTextBox.ContextMenu = editorContextMenuStrip;

			mainTabVertLeftGrid = new Grid();
			mainTabVertLeftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			mainTabVertLeftGrid.RowDefinitions.Add(new RowDefinition());
			Grid.SetRow(editWebBrowserHost, 1);
			Grid.SetRow(editTextRichTextBox, 1);
			mainTabVertLeftGrid.Children.Add(editModeToolStrip);
			mainTabVertLeftGrid.Children.Add(editWebBrowserHost);
			mainTabVertLeftGrid.Children.Add(editTextRichTextBox);

			mainTabVertSplitter = new GridSplitter();
			mainTabVertSplitter.Width = 5;
			mainTabVertSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;

			plainTextToolStripLabel = new Label();
			canTextOffToolStripButton = new Controls.UsualButton();
			StackPanel plainTextToolStrip = CreateToolStrip(plainTextToolStripLabel, canTextOffToolStripButton);
			plainTextWebBrowserHost = new WindowsFormsHost();

			mainTabVertRightGrid = new Grid();
			mainTabVertRightGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			mainTabVertRightGrid.RowDefinitions.Add(new RowDefinition());
			Grid.SetRow(plainTextWebBrowserHost, 1);
			mainTabVertRightGrid.Children.Add(plainTextToolStrip);
			mainTabVertRightGrid.Children.Add(plainTextWebBrowserHost);

			mainTabHorTopGrid = new Grid();
			mainTabHorTopGrid.ColumnDefinitions.Add(new ColumnDefinition());
			mainTabHorTopGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			mainTabHorTopGrid.ColumnDefinitions.Add(new ColumnDefinition());
			Grid.SetColumn(mainTabVertSplitter, 1);
			Grid.SetColumn(mainTabVertRightGrid, 2);
			mainTabHorTopGrid.Children.Add(mainTabVertLeftGrid);
			mainTabHorTopGrid.Children.Add(mainTabVertSplitter);
			mainTabHorTopGrid.Children.Add(mainTabVertRightGrid);

			DockPanel editorPanel = new DockPanel();
			DockPanel.SetDock(editorToolStrip, Dock.Top);
			editorPanel.Children.Add(editorToolStrip);
			editorPanel.Children.Add(mainTabHorTopGrid);

			tabEditor = new TabItem();
			tabEditor.Content = editorPanel;

			// Вкладка страницы
			progressDownloadToolStripProgressBar = new ProgressBar();
			progressDownloadToolStripProgressBar.Width = 100;
			stopDownloadToolStripButton = new Controls.ToolButton();
			webPageStatusToolStripLabel = new Label();
			scrollToFirstToolStripButton = new Controls.ToolButton();
			ScrollToPreviousToolStripButton = new Controls.ToolButton();
			scrollToNextToolStripButton = new Controls.ToolButton();
			scrollToLastToolStripButton = new Controls.ToolButton();
			StackPanel pageToolStrip = CreateToolStrip(progressDownloadToolStripProgressBar,
			                                           stopDownloadToolStripButton, webPageStatusToolStripLabel,
			                                           scrollToFirstToolStripButton, ScrollToPreviousToolStripButton,
			                                           scrollToNextToolStripButton, scrollToLastToolStripButton);
			webBrowserPageHost = new WindowsFormsHost();

			DockPanel pagePanel = new DockPanel();
			DockPanel.SetDock(pageToolStrip, Dock.Top);
			pagePanel.Children.Add(pageToolStrip);
			pagePanel.Children.Add(webBrowserPageHost);

			tabPage = new TabItem();
			tabPage.Content = pagePanel;

			// Вкладка журнала
			toolStripLabel1 = new Label();
			autoScrollJournal = new Controls.CustomCheckBox();
			clearJournalToolStripButton = new Controls.UsualButton();
			StackPanel journalToolStrip = CreateToolStrip(toolStripLabel1, autoScrollJournal,
			                                              clearJournalToolStripButton);
			journalWebBrowserHost = new WindowsFormsHost();

			DockPanel journalPanel = new DockPanel();
			DockPanel.SetDock(journalToolStrip, Dock.Top);
			journalPanel.Children.Add(journalToolStrip);
			journalPanel.Children.Add(journalWebBrowserHost);

			TabItem tabJournal = new TabItem();
			tabJournal.Content = journalPanel;

			mainTabControl = new TabControl();
			mainTabControl.SelectionChanged += mainTabControl_SelectionChanged;
			mainTabControl.Items.Add(tabEditor);
			mainTabControl.Items.Add(tabPage);
			mainTabControl.Items.Add(tabJournal);

			workArea = new Grid();
			workArea.Children.Add(mainTabControl);

			// Строка состояния
			totalProcessProgressBar = new ProgressBar();
			totalProcessProgressBar.Width = 150;
			totalProcessLabel = new TextBlock();
			curDocumentLabel = new TextBlock();
			StackPanel statusStrip = CreateToolStrip(totalProcessProgressBar, totalProcessLabel, curDocumentLabel);

			DockPanel root = new DockPanel();
			DockPanel.SetDock(titleBar, Dock.Top);
			DockPanel.SetDock(prisariaLinkLabelText, Dock.Top);
			DockPanel.SetDock(menuBar, Dock.Top);
			DockPanel.SetDock(uiPanel1, Dock.Top);
			DockPanel.SetDock(uiPanel2, Dock.Top);
			DockPanel.SetDock(uiPanel3, Dock.Top);
			DockPanel.SetDock(uiPanel4, Dock.Top);
			DockPanel.SetDock(statusStrip, Dock.Bottom);
			root.Children.Add(titleBar);
			root.Children.Add(prisariaLinkLabelText);
			root.Children.Add(menuBar);
			root.Children.Add(uiPanel1);
			root.Children.Add(uiPanel2);
			root.Children.Add(uiPanel3);
			root.Children.Add(uiPanel4);
			root.Children.Add(statusStrip);
			root.Children.Add(workArea);

			Content = root;
		}

		/// <summary>
		/// Items are added in argument order, which sets their order in the menu. Both Separator
		/// and MenuItem objects are accepted.
		/// </summary>
		private static MenuItem CreateMenu(params object[] items)
		{
			// The returned item gets no Header here, and even a call with a single item produces a
			// submenu.
			MenuItem menu = new MenuItem();
			foreach (object item in items)
			{
				menu.Items.Add(item);
			}

			return menu;
		}

		/// <summary>
		/// Lays out the given elements left to right in argument order.
		/// </summary>
		private static StackPanel CreateToolStrip(params UIElement[] items)
		{
			// A horizontal StackPanel gives each child its desired width and never wraps, so
			// children beyond the window edge are clipped.
			StackPanel strip = new StackPanel();
			strip.Orientation = Orientation.Horizontal;
			foreach (UIElement item in items)
			{
				// A WPF element can have only one logical parent, so passing an element that is
				// already in another panel throws.
				strip.Children.Add(item);
			}

			return strip;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// These delegates let worker threads marshal reads and writes of control state onto the UI
		/// thread.
		/// </summary>
		private delegate string GetTextDelegate();

		private delegate int GetValueDelegate();

		private delegate void AutoShieldDelegate(AutoShieldEventArgs e);

		private delegate void CheckUpdateDelegate(CheckUpdateEventArgs e);

		private delegate void SetValueDelegate(int value);

		private delegate void SimpleDelegate();

		/// <summary>
		/// Says what a clicked link in a generated hypertext view refers to or does, such as
		/// opening a page or document, sorting by percent, or excluding a match.
		/// </summary>
		private enum HyperTextMode
		{
			None,
			Page,
			Doc,
			Sql,
			Text,
			ResultText,
			DownloadSearchPage,
			Citation,
			Substitution,
			SortPercentsDown,
			SortPercentsUp,
			ExcludeMatch,
			IncludeMatch
		}

		private delegate void LogDelegate(string htmlNode, HtmlNodeType type);

		#endregion

		#region Events[private delegate members]

		/// <summary>
		/// The DownloadedPageId argument is a struct, so the callee receives its own copy of the
		/// page's numbers and tab name.
		/// </summary>
		private delegate System.Windows.Forms.WebBrowser GetWebBrowserDelegate(DownloadedPageId pageId);

		private delegate void HighlightSynonymsDelegate(List<MappingInfo> synonymsInfo);

		private delegate void SetBoolDelegate(bool flag);

		private delegate void SetRtfDelegate(TextHighlightInfo textHighlightInfo, bool highlightSynonyms);

		private delegate void SetStreamDelegate(Stream stream);

		private delegate void SetTextForPageDelegate(string pageTabName, string toolTipText);

		private delegate void SetTextForWebBrowserDelegate(System.Windows.Forms.WebBrowser webBrowser, string text);

		#endregion

		#region Private structures

		/// <summary>
		/// A default instance has all four numbers at zero and both modifier flags false.
		/// </summary>
		private struct UserInteraction
		{
			public int History;
			public int Pfid;
			public int Sample;
			public int Reference;
			public bool IsCtrlPressing;
			public bool IsAltPressing;
		}

		/// <summary>
		/// Uses System.Drawing.Point, which has integer coordinates, rather than the WPF Point
		/// type.
		/// </summary>
		private struct UserControlLayout
		{
			public System.Drawing.Point[] Locations;
			public bool WasMininmized;

			/// <summary>
			/// Allocates one location slot per panel. The default struct constructor leaves
			/// Locations null, so only this constructor gives a usable array.
			/// </summary>
			public UserControlLayout(int numPanels)
			{
				// Holds one slot per panel. For example, new UserControlLayout(4) gives four
				// Points, all at (0,0).
				Locations = new System.Drawing.Point[numPanels];
				WasMininmized = false;
			}
		}

		/// <summary>
		/// Keeps the sorted, de-duplicated vertical offsets of highlighted spans in one browser,
		/// plus the index of the match last scrolled to. It is a struct holding a reference-type
		/// list, so copies share _Offsets but each copy has its own _CurrentOffset and _Available.
		/// Mutating a copy, such as one read out of a property or collection, leaves the stored
		/// value's index unchanged.
		/// </summary>
		private struct UserBrowserNavigation
		{
			/// <summary>
			/// This is true only after a CalculateOffsets(true) call and false after any
			/// CalculateOffsets(false) call. While it is false, every scroll call rebuilds the list
			/// first.
			/// </summary>
			private bool _Available;
			private List<int> _Offsets;
			private System.Windows.Forms.WebBrowser _WebBrowser;
			/// <summary>
			/// A value of -1 means no match is selected. Rebuilding the list keeps this index
			/// unless the browser has no document.
			/// </summary>
			private int _CurrentOffset;

			/// <summary>
			/// webBrowser may be null, and then IsDOMavailable makes every scroll method return
			/// without effect.
			/// </summary>
			public UserBrowserNavigation(System.Windows.Forms.WebBrowser webBrowser)
			{
				_WebBrowser = webBrowser;
				_Available = false;
				_Offsets = new List<int>();
				_CurrentOffset = -1;
			}

			/// <summary>
			/// ScrollTo needs Document.Window, so every scroll method returns here without touching
			/// the index when any part is missing.
			/// </summary>
			private bool IsDOMavailable()
			{
				// Short-circuit evaluation checks each link before the next one is dereferenced,
				// so Document.Window is never read on a null Document.
				if (_WebBrowser == null || _WebBrowser.Document == null ||
				    _WebBrowser.Document.Window == null)
				{
					return false;
				}

				return true;
			}

			public void CalculateOffsets(bool setAvailable)
			{
				// The list is emptied before the null checks, so a browser without a document ends
				// with no offsets and an index of -1.
				_Offsets.Clear();

				// Window is not checked here because this method only reads elements and never
				// scrolls.
				if (_WebBrowser == null || _WebBrowser.Document == null)
				{
					_Available = false;
					_CurrentOffset = -1;
					return;
				}

				foreach (System.Windows.Forms.HtmlElement element in _WebBrowser.Document.GetElementsByTagName("span"))
				{
					// GetElementsByTagName can still yield elements whose TagName differs in case.
					// Only the upper-case form reported by the browser DOM is accepted.
					if (element.TagName != "SPAN")
						continue;

					// Only spans whose whole inline style is a single yellow background rule,
					// rgb(255,255,0), count as matches. Any other style text on the span makes it
					// fail, because the pattern is anchored at both ends. IgnorePatternWhitespace
					// drops the literal spaces in the pattern, so only the \s* parts allow
					// whitespace.
					const string spanStyleClass = "^ \\s* BACKGROUND\\-COLOR \\s* \\: \\s* rgb\\(255\\,255\\,0\\)  \\s* ;? \\s* $ ";

					// The null check comes first because Regex.Match throws on a null input. For
					// example, "background-color: rgb(255,255,0);" matches, but "background-color:
					// rgb(255, 255, 0)" does not, because the pattern allows no spaces inside the
					// parentheses, and "background-color: yellow" does not match either.
					if (element.Style != null && System.Text.RegularExpressions.Regex.Match(element.Style, spanStyleClass,
					                                                                      System.Text.RegularExpressions.RegexOptions.
					                                                                      	IgnoreCase |
					                                                                      System.Text.RegularExpressions.RegexOptions.
					                                                                      	Singleline | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace).
					    	Success)
					{
						// This y value is the vertical coordinate that the scroll methods later
						// pass to ScrollTo.
						int relativeTopOffset = DOMUtility.GetAbsoluteOffsetY(element);
						// Several highlighted spans on one line share a top offset. Without this
						// check, the next and previous buttons would stop on the same position
						// more than once.
						if (!_Offsets.Contains(relativeTopOffset))
						{
							_Offsets.Add(relativeTopOffset);
						}
					}
				}

				// Sorting puts the offsets in document order from top to bottom, so index 0 is the
				// first match and Count - 1 is the last.
				_Offsets.Sort();
				// Passing false fills the list but leaves it marked stale, so the next scroll call
				// recalculates it. The scroll methods use false, so the list is rebuilt on every
				// click until some caller passes true.
				_Available = setAvailable;
			}

			/// <summary>
			/// With offsets [120, 480, 900] the index becomes 0 and the window scrolls to y = 120.
			/// </summary>
			public void ScrollToFirst()
			{
				if (!IsDOMavailable())
				{
					return;
				}

				if (!_Available)
				{
					CalculateOffsets(false);
				}

				if (_Offsets.Count > 0)
				{
					_CurrentOffset = 0;
				}
				else
				{
					_CurrentOffset = -1;
				}

				// With an empty list the index is -1 and nothing scrolls.
				if (_CurrentOffset < _Offsets.Count && _CurrentOffset >= 0)
				{
					_WebBrowser.Document.Window.ScrollTo(new System.Drawing.Point(0, _Offsets[_CurrentOffset]));
				}
			}

			/// <summary>
			/// With offsets [120, 480, 900] the index becomes 2 and the window scrolls to y = 900.
			/// </summary>
			public void ScrollToLast()
			{
				if (!IsDOMavailable())
				{
					return;
				}

				if (!_Available)
				{
					CalculateOffsets(false);
				}

				// On an empty list this gives -1, and the bounds check below then skips scrolling.
				_CurrentOffset = _Offsets.Count - 1;

				if (_CurrentOffset < _Offsets.Count && _CurrentOffset >= 0)
				{
					_WebBrowser.Document.Window.ScrollTo(new System.Drawing.Point(0, _Offsets[_CurrentOffset]));
				}
			}

			/// <summary>
			/// With offsets [120, 480, 900], from index 1 the index goes to 2 and the window
			/// scrolls to 900. Calling again gives 3, which is undone back to 2, so the window
			/// scrolls to 900 again.
			/// </summary>
			public void ScrollToNext()
			{
				if (!IsDOMavailable())
				{
					return;
				}

				if (!_Available)
				{
					CalculateOffsets(false);
				}

				// At the last match the increment is undone, so the index stays on the last offset
				// instead of wrapping around. If the list is empty, -1 becomes 0 and then returns
				// to -1.
				_CurrentOffset++;
				if (_CurrentOffset >= _Offsets.Count)
				{
					_CurrentOffset--;
				}

				if (_CurrentOffset < _Offsets.Count && _CurrentOffset >= 0)
				{
					_WebBrowser.Document.Window.ScrollTo(new System.Drawing.Point(0, _Offsets[_CurrentOffset]));
				}
			}

			/// <summary>
			/// With offsets [120, 480, 900], from index 2 the window scrolls to 480. From index 0
			/// the decrement gives -1, which is clamped to 0, and the window scrolls to 120 again.
			/// </summary>
			public void ScrollToPrevious()
			{
				if (!IsDOMavailable())
				{
					return;
				}

				if (!_Available)
				{
					CalculateOffsets(false);
				}

				_CurrentOffset--;
				// From index 0 or from -1, with nothing chosen yet, the decrement gives -1 or -2.
				// Both are clamped to the first match, so there is no wrap to the end.
				if (_CurrentOffset == -1 || _CurrentOffset == -2)
				{
					_CurrentOffset = 0;
				}

				// This guard matters after the clamp: on an empty list the index is 0, which is
				// not below Count, so nothing scrolls.
				if (_CurrentOffset < _Offsets.Count && _CurrentOffset >= 0)
				{
					_WebBrowser.Document.Window.ScrollTo(new System.Drawing.Point(0, _Offsets[_CurrentOffset]));
				}
			}

			/// <summary>
			/// Call this when the browser loads a new document, so stale offsets from the old page
			/// are never used for scrolling.
			/// </summary>
			public void ResetOffsets()
			{
				// Like an empty CalculateOffsets result, this leaves the list marked stale, so the
				// next scroll call rebuilds it from the new document.
				_Available = false;
				_Offsets.Clear();
				_CurrentOffset = -1;
			}
		}

		/// <summary>
		/// Identifies a downloaded page by the same four numbers that UserInteraction holds, plus
		/// the name of the tab that shows it.
		/// </summary>
		private struct DownloadedPageId
		{
			public int History;
			public int Pfid;
			public int Sample;
			public int Reference;
			/// <summary>
			/// Null in a default instance. It names the tab that shows the page.
			/// </summary>
			public string PageTabName;

			public DownloadedPageId(int history, int pfid, int sample, int reference, string pageTabName)
			{
				History = history;
				Pfid = pfid;
				Sample = sample;
				Reference = reference;
				PageTabName = pageTabName;
			}
		}

		private struct PercentPos
		{
			public int Pos;
			public int Percents;

			public PercentPos(int pos, int percents)
			{
				Pos = pos;
				Percents = percents;
			}
		}

		#endregion
	}
}
