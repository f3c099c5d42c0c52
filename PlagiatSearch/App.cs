using System;
using System.Windows;

namespace PelleVik.PlagiatSearch
{
	/// <summary>
	/// The program's start: creates the main window and runs it.
	/// </summary>
	public class App : Application
	{
		[STAThread]
		public static void Main()
		{
			new App().Run(new PlagiatSearchForm());
		}
	}
}
