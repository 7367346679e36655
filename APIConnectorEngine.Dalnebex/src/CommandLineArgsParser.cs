/*
 * Reads the process arguments once, in the constructor, into a config file path, a
 * skip-interactive-check flag, a UI flag and a list of upgrade ids to skip, and then exposes them
 * read-only. Element 0 is never treated as a config path; only element 1 can name one, and only if
 * it is not one of the switches. The switches are matched case-insensitively at any position. Any
 * exception is logged and swallowed, so fields set before the failure keep their values and the
 * rest keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace APIConnectorEngine.Dalnebex
{
	public class CommandLineArgsParser
	{
		private static readonly string DefaultConfigFileName = "deploy.config";
		private static readonly string DefaultConfigFileExt = ".config";
		private static readonly string SkipUserArg = "skipUserInteractiveCheck";
		private static readonly string NoUiArg = "noUI";
		private static readonly string SkipUpgradesArg = "skipUpgrades";

		private readonly string _relativeConfigFilePath = DefaultConfigFileName;
		private readonly bool _skipUserInteractiveCheck;
		private readonly bool _noWinForms;
		private readonly List<string> _skipUpgrades = new List<string>();

		public static CommandLineArgsParser Create(Action<string> logger)
		{
			return new CommandLineArgsParser(logger, Environment.GetCommandLineArgs);
		}

		public static CommandLineArgsParser CreateForTest(Action<string> logger, Func<string[]> argsFunc)
		{
			return new CommandLineArgsParser(logger, argsFunc);
		}

		private CommandLineArgsParser(Action<string> logger, Func<string[]> argsFunc)
		{
			try
			{
				string[] commandLineArgs = argsFunc();
				List<string> parsed = new List<string>();

				// Example: "app.exe custom.config NOUI" sets the path to custom.config and turns
				// noUI on. Without element 1, the path stays deploy.config.
				if (commandLineArgs.Length > 1)
				{
					string arg2 = commandLineArgs[1];
					if (!string.IsNullOrEmpty(arg2) &&
						!arg2.ToLowerInvariant().Equals(SkipUserArg.ToLowerInvariant()) &&
						!arg2.ToLowerInvariant().Equals(NoUiArg.ToLowerInvariant()) &&
						!arg2.ToLowerInvariant().StartsWith(SkipUpgradesArg.ToLowerInvariant()))
					{
						_relativeConfigFilePath = arg2;
						parsed.Add($"config='{arg2}'");
					}
				}

				if (commandLineArgs.Any(arg => arg != null && arg.ToLowerInvariant().Equals(SkipUserArg.ToLowerInvariant())))
				{
					_skipUserInteractiveCheck = true;
					parsed.Add(SkipUserArg);
				}

				if (commandLineArgs.Any(arg => arg != null && arg.ToLowerInvariant().Equals(NoUiArg.ToLowerInvariant())))
				{
					_noWinForms = true;
					parsed.Add(NoUiArg);
				}

				// "skipUpgrades=A,B" gives ["A","B"]. A value without '=' or with an empty id list
				// is ignored. If two arguments start with the prefix, Single throws, and the catch
				// below logs the failure.
				if (commandLineArgs.Any(arg => arg != null && arg.ToLowerInvariant().StartsWith(SkipUpgradesArg.ToLowerInvariant())))
				{
					string skipArg = commandLineArgs.Single(arg => arg.ToLowerInvariant().StartsWith(SkipUpgradesArg.ToLowerInvariant()));
					string[] csv = skipArg.Split(new char[] {'='}, StringSplitOptions.RemoveEmptyEntries);
					if (csv.Length == 2)
					{
						string[] ids = csv[1].Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries);
						if (ids.Length > 0)
						{
							_skipUpgrades = new List<string>(ids);
							parsed.Add(skipArg);
						}
					}
				}

				if (parsed.Count > 0)
				{
					logger($"{nameof(CommandLineArgsParser)}: Parsed command line args: {string.Join(" ", parsed)}");
				}
				else
				{
					logger($"{nameof(CommandLineArgsParser)}: No command line args parsed.");
				}
			}
			catch (Exception ex)
			{
				string msg = "Failed to parse command line args!";
				logger($"{nameof(CommandLineArgsParser)}: {msg} Exception={ex}");
			}
		}

		public string RelativeConfigFilePath => _relativeConfigFilePath;

		public bool SkipUserInteractiveCheck => _skipUserInteractiveCheck;

		/// <summary>
		/// This is true unless noUI was given.
		/// </summary>
		public bool IsWinForms => !_noWinForms;

		/// <summary>
		/// The same list instance is returned each time, and it is empty when no valid skip
		/// argument was parsed.
		/// </summary>
		public List<string> SkipUpgrades => _skipUpgrades;
	}
}
