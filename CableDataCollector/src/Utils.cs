/*
 * Static helpers that build file paths under the application's base directory and show WPF message
 * boxes that all share Constants.MESSAGE_CAPTION as their title. The message helpers differ only
 * in the icon, the button set and an optional default result, and each returns the user's choice
 * from MessageBox.Show.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;

namespace CableDataCollector
{
	public static class Utils
	{
		public static string GetApplicationFolder()
		{
			//appDomain application base directory
			return AppDomain.CurrentDomain.BaseDirectory;
		}

		public static FileInfo GetApplicationFile(string fileName)
		{
			// The base directory and fileName are joined with no separator added, so a base of
			// "C:\app\" and "cfg.xml" give "C:\app\cfg.xml", and a leading separator in fileName
			// is kept as given.
			return new FileInfo(string.Format(CultureInfo.CurrentCulture, "{0}{1}", AppDomain.CurrentDomain.BaseDirectory, fileName));
		}

		/// <summary>
		/// Builds exactly the same path as GetApplicationFile.
		/// </summary>
		public static FileInfo GetRootFile(string fileName)
		{
			//appDomain application base directory
			return new FileInfo(string.Format(CultureInfo.CurrentCulture, "{0}{1}", AppDomain.CurrentDomain.BaseDirectory, fileName));
		}            

		public static MessageBoxResult ShowInformation(string message, MessageBoxButton buttons)
		{
			return MessageBox.Show(message, Constants.MESSAGE_CAPTION, buttons, MessageBoxImage.Information);
		}

		public static MessageBoxResult ShowQuestion(string message, MessageBoxButton buttons, MessageBoxResult defaultResult)
		{
			// This overload also passes defaultResult through to MessageBox.Show.
			return MessageBox.Show(message, Constants.MESSAGE_CAPTION, buttons, MessageBoxImage.Question, defaultResult);
		}

		public static MessageBoxResult ShowQuestion(string message, MessageBoxButton buttons)
		{
			return MessageBox.Show(message, Constants.MESSAGE_CAPTION, buttons, MessageBoxImage.Question);
		}

		public static MessageBoxResult ShowInformation(string message)
		{
			return MessageBox.Show(message, Constants.MESSAGE_CAPTION, MessageBoxButton.OK, MessageBoxImage.Information);
		}

		public static MessageBoxResult ShowWarning(string message, MessageBoxButton buttons)
		{
			return MessageBox.Show(message, Constants.MESSAGE_CAPTION, buttons, MessageBoxImage.Warning);
		}

		public static MessageBoxResult ShowError(string message)
		{
			return MessageBox.Show(message, Constants.MESSAGE_CAPTION, MessageBoxButton.OK, MessageBoxImage.Error);
		}

		public static MessageBoxResult ShowError(string message, MessageBoxButton buttons)
		{
			return MessageBox.Show(message, Constants.MESSAGE_CAPTION, buttons, MessageBoxImage.Error);
		}
	}
}
