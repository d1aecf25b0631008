using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace FenroLix
{
	/// <summary>
	/// Loads a loose XAML file into a host control at run time and keeps it live: the file's text is
	/// shown for editing in a TextBox, and an edit that parses replaces the content and is written
	/// back to the file, the old file first being copied into BackupPath. Text that does not parse
	/// leaves the last good content in place.
	/// </summary>
	public class DynamicUIBuilder
	{
		#region Data

		string m_XamlPath;
		TextBox m_XamlEditing;
		ContentControl m_Host;
		string m_LoadedText;
		object m_DataContext;

		#endregion

		public static string BackupPath { get; set; }

		public DynamicUIBuilder(string xaml_path, TextBox xaml_editing, ContentControl host)
		{
			m_XamlPath = xaml_path;
			m_XamlEditing = xaml_editing;
			m_Host = host;
			m_LoadedText = File.ReadAllText(xaml_path);
			m_XamlEditing.Text = m_LoadedText;
			Apply(m_LoadedText);
		}

		/// <summary>
		/// The data context of the loaded content, kept for content loaded later.
		/// </summary>
		public object DataContext
		{
			set
			{
				m_DataContext = value;
				ApplyDataContext();
			}
		}

		/// <summary>
		/// Called each tick: reloads the content when the text in the editing box has changed.
		/// </summary>
		public void Update()
		{
			string text = m_XamlEditing.Text;
			if (text == m_LoadedText)
			{
				return;
			}
			m_LoadedText = text;
			if (Apply(text) && File.ReadAllText(m_XamlPath) != text)
			{
				if (BackupPath != null)
				{
					string backup = Path.GetFileNameWithoutExtension(m_XamlPath) + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + Path.GetExtension(m_XamlPath);
					File.Copy(m_XamlPath, Path.Combine(BackupPath, backup), true);
				}
				File.WriteAllText(m_XamlPath, text);
			}
		}

		bool Apply(string text)
		{
			try
			{
				m_Host.Content = XamlReader.Parse(text);
			}
			catch (Exception e)
			{
				Vice.Core.Logging.LogMessage("UI", "Unable to load " + m_XamlPath + ": " + e.Message);
				return false;
			}
			ApplyDataContext();
			return true;
		}

		void ApplyDataContext()
		{
			FrameworkElement content = m_Host.Content as FrameworkElement;
			if (content != null && m_DataContext != null)
			{
				content.DataContext = m_DataContext;
			}
		}
	}
}
