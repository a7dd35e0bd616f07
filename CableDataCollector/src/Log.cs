using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CableDataCollector
{
	/// <summary>An object used to allow us to write program log details to a text file</summary>
	/// 
	/// <remarks>This object is used to allow us to write debugging information when the program is running in non debug mode</remarks>
	public class Log
	{
		/// <summary>The local FileInfo object that will store the file to we will be logging to</summary>
		private FileInfo mFile;

		/// <summary>The field to hold the log level for this logger</summary>
		public Constants.LogLevelValues LogLevel
		{ get; set; }

		/// <summary>Constructor to set up this log</summary>
		/// 
		/// <param name="currentConfig">The configuration holding the log level and the log file name</param>
		public Log(Config currentConfig)
		{
			// With level None the constructor returns before mFile is set. AddEntry's own None
			// check is what keeps writes away from the unset file.
			LogLevel = (Constants.LogLevelValues)currentConfig.Settings.LogLevel;

			// Check for no log request
			if (LogLevel == Constants.LogLevelValues.None)
			{
				return;
				// Get out of here
			}			

			// Find a file for this log
			mFile = new FileInfo(currentConfig.LogFileName);

			// Check the directroy and create if need be
			if (!mFile.Directory.Exists)
			{
				// Creates any missing folders so AppendText can create the file.
				mFile.Directory.Create();
			}

			// Do the initial entry
			AddEntry(String.Format(CultureInfo.CurrentCulture, "Log Started {0:yyyy-MM-dd-HH:mm:ss}--------------------------", DateTime.Now));
		}

		/// <summary>Method that will write an entry in our log file</summary>
		/// 
		/// <param name="message">The message string that we are logging</param>
		/// 
		/// <remarks>This method overloads the add entry method that takes a string object</remarks>
		public void AddEntry(String message) { AddEntry(message, ""); }

		/// <overloads>This is an overloaded method that allow us to write an exception out to a file</overloads>
		/// 
		/// <summary>This method is called to write an exception message out to a file we are logging</summary>
		/// 
		/// <param name="message">The extra details about the message we are to write</param>
		/// <param name="ex">The exception object we are to write more details about</param>
		public void AddEntry(String message, Exception ex)
		{
			// Set up a string writer for storing the exception
			StringWriter writer = new StringWriter(CultureInfo.CurrentCulture);

			// Write the exception in
			writer.WriteLine(ex.Message);
			// Detail lists the outer message, then the inner messages from outermost inward, then
			// only the outer exception's stack.
			if (ex.InnerException != null)
			{
				writer.WriteLine("InnerExceptions:");
			}

			// Write the inner details
			Exception currentException = ex.InnerException;
			while (currentException != null)
			{
				// Write the details
				writer.WriteLine(currentException.Message);

				// Move on
				currentException = currentException.InnerException;
			} 
			// Write the stack part
			writer.WriteLine("Stack:");
			// Write in the details
			writer.WriteLine(ex.StackTrace);

			// Add the entry
			AddEntry(message, writer.ToString());
		}

		/// <overloads>This is an overloaded method used to write out details to a log</overloads>
		/// 
		/// <summary>Method that will write an entry in our log file</summary>
		/// 
		/// <param name="message">The message string that we are logging</param>
		/// <param name="detail">The details message that appends the message</param>
		public void AddEntry(String message, String detail)
		{
			// See if this is no logging
			if (LogLevel == Constants.LogLevelValues.None)
			{
				// Get out
				return;
			}

			// Check for what we are doing
			if (LogLevel == Constants.LogLevelValues.Verbose)
			{
				// Verbose writes the detail. Basic drops the detail. Any other level writes
				// nothing.
				WriteEntry(message, detail);
				return;
			}
			if (LogLevel == Constants.LogLevelValues.Basic)
			{
				WriteEntry(message, "");
				return;
			}
		}

		/// <summary>
		/// The file is opened and closed for every entry, so each line is on disk as soon as it is
		/// written.
		/// </summary>
		private void WriteEntry(String message, String detail)
		{
			// Create the stream writer to the file
			using (StreamWriter stream = mFile.AppendText())
			{
				// Create the entry
				String entry;
				// Check for verbose input
				if (LogLevel == Constants.LogLevelValues.Verbose)
				{
					// Verbose entries start with the time to the millisecond.
					entry = String.Format(CultureInfo.CurrentCulture, "{0:HH:mm:ss.fff}:{1}", DateTime.Now, message);
				}
				else
				{
					// Just the message
					entry = String.Format(CultureInfo.CurrentCulture, "{0}", message);
				}

				// Detail follows a colon on the same entry, and multi-line exception details run
				// on over the following lines.
				if (!String.IsNullOrEmpty(detail))
				{
					// Check the detail
					entry += String.Format(CultureInfo.CurrentCulture, ":{0}", detail);
				}

				// Write the entry
				stream.WriteLine(entry);
			}// End using
		}
	}
}
