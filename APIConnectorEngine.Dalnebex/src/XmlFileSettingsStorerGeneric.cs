/*
 * Stores key/value settings as a single XML-serialized ConfigSettings document in one file. Every
 * public operation does its file access inside RunLocked, which each subclass implements with its
 * own locking. Each write reloads the whole file, changes the in-memory list and writes it all
 * back. Each read loads the file under the lock and searches the result after the lock is
 * released. A missing file reads as an empty set of settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using APIConnectorEngine.Dalnebex.Settings;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex
{
	public abstract class XmlFileSettingsStorerGeneric : ISettingsStorer, ISettingsReader
	{
		private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(ConfigSettings));

		private static readonly XmlWriterSettings XML_WRITER_SETTINGS = new XmlWriterSettings
		{
			NewLineHandling = NewLineHandling.Entitize, // Leave \r alone - it is important for the Script field
			Indent = true
		};

		protected readonly ILogger Logger;

		protected readonly string SettingsFilePath;

		protected XmlFileSettingsStorerGeneric(string settingsFilePath, ILogger logger)
		{
			if (string.IsNullOrEmpty(settingsFilePath))
				throw new ArgumentNullException(nameof(settingsFilePath));

			SettingsFilePath = settingsFilePath;
			Logger = logger;

			Logger.Trace(this, $"Creating XmlFileSettingsStorer for settings file '{SettingsFilePath}'");

			// The directory is created up front so that later saves can open the file without
			// failing on a missing folder.
			var directory = new FileInfo(SettingsFilePath).DirectoryName;
			if (!Directory.Exists(directory))
			{
				Logger.Trace(this, $"Creating directory {directory}");
				Directory.CreateDirectory(directory);
			}
		}

		protected abstract void RunLocked(Action action);

		private ConfigSettings LoadSettings()
		{
			if (!File.Exists(SettingsFilePath))
				return new ConfigSettings();

			using (var sourceStream = File.OpenRead(SettingsFilePath))
			{
				// A root object that does not deserialize to ConfigSettings is treated as an empty
				// set of settings.
				if (_serializer.Deserialize(sourceStream) is ConfigSettings settings)
				{
					return settings;
				}

				return new ConfigSettings();
			}
		}

		private void SaveSettings(ConfigSettings settings)
		{
			using (var sourceStream = File.OpenWrite(SettingsFilePath))
			{
				using (var configWriter = XmlWriter.Create(sourceStream, XML_WRITER_SETTINGS))
				{
					// File.OpenWrite does not truncate an existing file. Without this step, a
					// shorter new document would leave trailing bytes of the old one and corrupt
					// the XML.
					sourceStream.SetLength(0);
					_serializer.Serialize(configWriter, settings);
				}
			}
		}

		public void DeleteAllSettings()
		{
			RunLocked(() =>
				{
					if (File.Exists(SettingsFilePath))
						File.Delete(SettingsFilePath);
				}
			);
		}

		public void DeleteSetting(string key)
		{
			RunLocked(() =>
				{
					var settings = LoadSettings();
					// SingleOrDefault throws if the file holds two entries with the same key.
					// SaveSetting only adds an entry when none exists, which keeps keys unique.
					var location = settings.Settings.SingleOrDefault(s => s.Key == key);
					if (location != null)
					{
						settings.Settings.Remove(location);
						SaveSettings(settings);
					}
				}
			);
		}

		/// <summary>
		/// Adds the key if it is absent and otherwise overwrites its value; either way, the whole
		/// file is rewritten.
		/// </summary>
		public void SaveSetting(string key, object obj)
		{
			RunLocked(() =>
				{
					var settings = LoadSettings();
					var @new = settings.Settings.SingleOrDefault(s => s.Key == key);
					if (@new == null)
					{
						settings.Settings.Add(new Setting
						{
							Key = key,
							Value = obj
						});
					}
					else
						@new.Value = obj;

					SaveSettings(settings);
				}
			);
		}

		public IEnumerable<string> GetAllKeys()
		{
			ConfigSettings? settings = null;
			RunLocked(() => settings = LoadSettings());
			// The lambda assigns settings while RunLocked runs, so it is set here unless RunLocked
			// threw first.
			return settings!.Settings.Select(s => s.Key);
		}

		/// <summary>
		/// A key that is stored with a null value also returns defaultValue, because it cannot be
		/// told apart from a missing key.
		/// </summary>
		public object GetSetting(string key, object defaultValue)
		{
			var setting = GetSetting(key);
			if (setting == null)
				setting = defaultValue;
			return setting;
		}

		public object? GetSetting(string key)
		{
			ConfigSettings? settings = null;
			RunLocked(() => settings = LoadSettings());
			var setting = settings!.Settings.SingleOrDefault(s => s.Key == key);
			return setting == null ? null : setting.Value;
		}
	}
}
