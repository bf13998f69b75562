/*
 * Loads a settings object from a JSON file in a LiveryLink folder under the user's app data, and
 * creates that folder at construction. Instance is read once in the constructor. A missing file, a
 * null result or an unreadable file each give a default T, and an unreadable file also makes
 * IsFirstRun true. Save writes Instance back, optionally stamping a version, and the version
 * checks compare stored versions against the running app version.
 */
using LiveryLink.Common.Config;
using System;
using System.IO;
using System.Text.Json;

namespace LiveryLink.Common.Config {

	public class FileSettings<T> : ISettings<T> where T : class, IVersionedSettings, new() {

		private static readonly string _appDataPath = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
		"LiveryLink");

		private readonly string _configFilePath;
		/// <summary>
		/// Set only when the file exists but reading or parsing throws, so IsFirstRun stays true
		/// even though a file is present.
		/// </summary>
		private bool _isConfigCorrupt;

		public FileSettings(string filePath) {
			_configFilePath = GetConfigFilePath(filePath);
			Instance = Load();
		}

		public T Instance { get; }

		public void Save() {
			if (_configFilePath is not null) {
				var serialized = JsonSerializer.Serialize(Instance, JsonConfig.Config);
				File.WriteAllText(_configFilePath, serialized);
			}
		}

		private T Load() {
			if (!File.Exists(_configFilePath)) {
				return new T();
			}

			try {
				var json = File.ReadAllText(_configFilePath);
				var instance = JsonSerializer.Deserialize<T>(json, JsonConfig.Default);
				// Deserialize returns null for a JSON null literal, so that case also falls back
				// to defaults.
				return instance ?? new T();
			}
			catch (Exception) {
				_isConfigCorrupt = true;
				return new T();
			}
		}

		private string GetConfigFilePath(string filename) {
			// Runs before any load or save, so writing never fails on a missing folder.
			Directory.CreateDirectory(_appDataPath);
			return Path.Combine(_appDataPath, filename);
		}

		public static implicit operator T(FileSettings<T> options) {
			return options.Instance;
		}

		/// <summary>
		/// File.Exists is checked live, so after a Save this turns false unless the file was
		/// corrupt.
		/// </summary>
		public bool IsFirstRun => _isConfigCorrupt || !File.Exists(_configFilePath);

		public bool HasUpdateFailed(Version currentAppVersion) {
			// For example, an expected 2.1 with a running 2.0 gives true; a null expectation
			// always gives false.
			return Instance.ExpectedVersion != null
			&& Instance.ExpectedVersion > currentAppVersion;
		}

		public bool IsOldVersion(Version currentAppVersion) => Instance.Version < currentAppVersion;

		public void Save(Version version = null) {

			if (version is not null) {
				// Without an argument the stored version is left unchanged.
				Instance.Version = version;
			}

			var serialized = JsonSerializer.Serialize(Instance, JsonConfig.Config);
			File.WriteAllText(_configFilePath, serialized);
		}
	}
}
