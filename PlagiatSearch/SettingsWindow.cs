/*
 * Builds a settings editor entirely in code: five labelled text boxes filled from the given
 * Settings object, plus OK and Cancel buttons. The boxes are read back only in ok_Click, which
 * trims each value into that same object and sets DialogResult, so Cancel or closing the window
 * leaves the settings untouched.
 */
using System.Windows;
using System.Windows.Controls;
using PelleVik.PlagiatSearch.Core;

namespace PelleVik.PlagiatSearch
{
	/// <summary>
	/// A plain window that edits the settings; OK writes the values back.
	/// </summary>
	public class SettingsWindow : Window
	{
		private readonly Settings _Settings;
		/// <summary>
		/// Holds one box per label. Its size, the labels and values arrays, and the indexes read in
		/// ok_Click must keep the same count and the same order.
		/// </summary>
		private readonly TextBox[] _Boxes = new TextBox[5];

		public SettingsWindow(Settings settings)
		{
			_Settings = settings;
			Title = "Настройки";
			Width = 560;
			SizeToContent = SizeToContent.Height;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;

			string[] labels = { "Адрес поисковой системы ({0} — запрос):", "Адрес сайта:", "Адрес обновлений:",
			                    "Строка подключения MySQL:", "Запрос SELECT к MySQL:" };
			string[] values = { settings.SearchUrl, settings.SiteUrl, settings.UpdateUrl, settings.MySqlConnectionString, settings.MySqlQuery };
			StackPanel panel = new StackPanel { Margin = new Thickness(10) };
			for (int i = 0; i < labels.Length; i++)
			{
				_Boxes[i] = new TextBox { Text = values[i], Margin = new Thickness(0, 0, 0, 8) };
				panel.Children.Add(new Label { Content = labels[i] });
				panel.Children.Add(_Boxes[i]);
			}

			Button ok = new Button { Content = "OK", Width = 80, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
			ok.Click += ok_Click;
			// IsCancel lets Esc close the window without writing anything, just as IsDefault on OK
			// lets Enter apply the values.
			Button cancel = new Button { Content = "Отмена", Width = 80, IsCancel = true };
			StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
			buttons.Children.Add(ok);
			buttons.Children.Add(cancel);
			panel.Children.Add(buttons);
			Content = panel;
		}

		private void ok_Click(object sender, RoutedEventArgs e)
		{
			_Settings.SearchUrl = _Boxes[0].Text.Trim();
			_Settings.SiteUrl = _Boxes[1].Text.Trim();
			_Settings.UpdateUrl = _Boxes[2].Text.Trim();
			_Settings.MySqlConnectionString = _Boxes[3].Text.Trim();
			_Settings.MySqlQuery = _Boxes[4].Text.Trim();
			DialogResult = true;
		}
	}
}
