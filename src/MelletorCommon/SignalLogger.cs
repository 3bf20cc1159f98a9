/*
 * Wraps a single log4net logger. The static constructor configures log4net and redirects its file
 * appenders, and the WriteLog overloads map each LogLevel onto the matching log4net call.
 * SetLogLevel changes the root threshold at run time.
 */
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using System;
using System.IO;

namespace Melletor.Common
{
	public class SignalLogger
	{
		/// <summary>
		/// Set once by the static constructor and shared by every WriteLog call.
		/// </summary>
		protected static readonly ILog XMLLogger;

		/// <summary>
		/// Runs once before first use: loads the log4net XML configuration, then points every root
		/// file appender at Melletor.log under the local application data folder.
		/// </summary>
		static SignalLogger()
		{
			log4net.Config.XmlConfigurator.Configure();
			XMLLogger = LogManager.GetLogger("SignalLog");
			var appenders = ((Hierarchy)((log4net.Core.ILoggerWrapper)XMLLogger).Logger.Repository)
				.Root.Appenders;
			foreach (var appender in appenders)
			{
				if (appender is FileAppender)
				{
					var fileAppender = (FileAppender)appender;
					string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
					string appFolderPath = Path.Combine(appDataFolder, "Melletor");
					fileAppender.File = Path.Combine(appFolderPath, "Melletor.log");
					fileAppender.ActivateOptions();
				}
			}

		}

		/// <summary>
		/// Only Error narrows the root level; Debug, Info and Warning all enable Debug.
		/// </summary>
		public static void SetLogLevel(LogLevel logLevel)
		{
			((Hierarchy)LogManager.GetRepository()).Root.Level = logLevel == LogLevel.Error ? log4net.Core.Level.Error : log4net.Core.Level.Debug;
			((Hierarchy)LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);
		}

		/// <summary>
		/// A message without a level is logged at Info.
		/// </summary>
		public static void WriteLog(string message)
		{
			WriteLog(message, LogLevel.Info);
		}

		public static void WriteLog(string message, LogLevel logLevel)
		{
			// Each text message gets a prefix of bracketed local date, local time and level name,
			// followed by the message.
			var logMessage = string.Format(
				"[{0}][{1}][{2}] {3}",
				DateTime.Now.ToShortDateString(),
				DateTime.Now.ToLongTimeString(),
				logLevel.ToString(),
				message);

			switch (logLevel)
			{
				case LogLevel.Debug:
					XMLLogger.Debug(logMessage);
					break;
				case LogLevel.Info:
					XMLLogger.Info(logMessage);
					break;
				case LogLevel.Warning:
					XMLLogger.Warn(logMessage);
					break;
				case LogLevel.Error:
					XMLLogger.Error(logMessage);
					break;
				// A LogLevel outside the four handled values is dropped without logging.
				default:
					break;
			}
		}

		/// <summary>
		/// Logs the exception's message with the exception attached, but without the date and level
		/// prefix that the string overload adds.
		/// </summary>
		public static void WriteLog(Exception ex, LogLevel logLevel)
		{
			var message = ex.Message;
			switch (logLevel)
			{
				case LogLevel.Debug:
					XMLLogger.Debug(message, ex);
					break;
				case LogLevel.Info:
					XMLLogger.Info(message, ex);
					break;
				case LogLevel.Warning:
					XMLLogger.Warn(message, ex);
					break;
				case LogLevel.Error:
					XMLLogger.Error(message, ex);
					break;
				default:
					break;
			}
		}
	}
}
