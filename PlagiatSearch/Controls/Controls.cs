using System.Windows.Controls;

namespace PelleVik.PlagiatSearch.Controls
{
	/// <summary>
	/// The caption line at the top of the window.
	/// </summary>
	public class WindowsCaptionChrome : TextBlock
	{
	}

	public class ToolButton : Button
	{
	}

	public class BigButton : Button
	{
	}

	public class UsualButton : Button
	{
	}

	public class CustomRadioButton : RadioButton
	{
	}

	public class CustomCheckBox : CheckBox
	{
	}

	/// <summary>
	/// A text box whose tooltip tells what to type into it.
	/// </summary>
	public class TextBoxWatermark : TextBox
	{
	}
}
