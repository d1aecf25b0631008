/*
 * Modal text prompt window: the constructor sets the title and prompt text and focuses the
 * response box, and the OK button closes the window with DialogResult true so callers can read
 * Response.
 */
using System.Windows;
using System.Windows.Controls;

namespace Vice.Core
{
	/// <summary>
	/// Interaction logic for StringPrompt.xaml
	/// </summary>
	public partial class StringPrompt : Window
	{
		public StringPrompt(string title, string prompt)
		{
			InitializeComponent();
			Title = title;
			m_Prompt.Content = prompt;
			m_Response.Focus();
		}

		public string Response
		{
			get { return m_Response.Text; }
		}

		private void m_OkButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}
	}
}
