using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Vice.Core
{
	public static class Configuration
	{
		static Dictionary<string, string> s_ConfigStore = new Dictionary<string, string>();
		static Dictionary<string, object> s_ConfigValues = new Dictionary<string, object>();
		static string s_ConfigFile;
		static bool s_UnsavedConfig = false;

		public static void Load(string config_file_name, string key_source)
		{
			// Hash the key source
			string idstr = GetHashString(key_source);
			// Get appdata folder
			string configpath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroLix");
			if (!System.IO.Directory.Exists(configpath))
			{
				System.IO.Directory.CreateDirectory(configpath);
			}
			configpath = System.IO.Path.Combine(configpath, idstr);
			if (!System.IO.Directory.Exists(configpath))
			{
				System.IO.Directory.CreateDirectory(configpath);
			}
			s_ConfigFile = System.IO.Path.GetFullPath(System.IO.Path.Combine(configpath, config_file_name));
			// If config file name exists
			if (System.IO.File.Exists(s_ConfigFile))
			{
				// Then load/parse it
				StreamReader reader = new StreamReader(s_ConfigFile);
				while (!reader.EndOfStream)
				{
					string line = reader.ReadLine();
					// Ignore blank lines or commments
					if (string.IsNullOrWhiteSpace(line)) continue;
					if (line.StartsWith("//")) continue;
					// Keys are expected to be [A-Za-z0-9_] and are followed by some whitespace, and then the value.
					// The value thus goes to the end of the line; no escape codes are permitted.
					// (If the deserialisation fails then later code may just use default values instead)
					int idx = line.IndexOfAny(new char[] { ' ', '\t' });
					if (idx != -1)
					{
						string key = line.Substring(0, idx);
						string value = line.Substring(idx).Trim();
						// And store the value against the key
						s_ConfigStore[key] = value;
					}
				}
				reader.Dispose();
			}
		}

		public static T GetValue<T>(string key, T default_value = default(T))
		{
			// Get the value for the key from the string
			object obj;
			// A value converted once is cached, so a later call asking for another T on the same
			// key casts the cached object and can throw.
			if (s_ConfigValues.TryGetValue(key, out obj))
			{
				return (T)obj;
			}
			string s;
			if (s_ConfigStore.TryGetValue(key, out s))
			{
				try
				{
					obj = Convert.ChangeType(s, typeof (T));
				}
				catch
				{
					// A failed or missing conversion caches the default, so later calls return it
					// even with another default.
					s_ConfigValues[key] = default_value;
					return default_value;
				}
				s_ConfigValues[key] = obj;
				return (T)obj;
			}
			s_ConfigValues[key] = default_value;
			return default_value;
		}

		public static void SetValue(string key, object new_value)
		{
			// Set a value for the key in the key
			object obj;
			if (s_ConfigValues.TryGetValue(key, out obj))
			{
				// Setting an equal value leaves the unsaved flag alone and skips a rewrite.
				if (object.Equals(new_value, obj)) return;
			}
			s_ConfigValues[key] = new_value;
			// A null value removes nothing from the store but is not written on save, so the key
			// disappears from the file.
			s_ConfigStore[key] = (new_value != null) ? new_value.ToString() : null;
			s_UnsavedConfig = true;
		}

		public static void Save()
		{
			// Save config changes if file is missing or current list if out of date
			if (s_UnsavedConfig || !File.Exists(s_ConfigFile))
			{
				try
				{
					StreamWriter writer = new StreamWriter(s_ConfigFile);
					writer.WriteLine("//Belsarix editor configuration file");
					writer.WriteLine("//NOTE: Hand edit carefully; only valid key/value pairs will be preserved");
					writer.WriteLine("//");
					foreach (string key in s_ConfigStore.Keys)
					{
						string value = s_ConfigStore[key];
						if (value != null)
						{
							writer.WriteLine(key + " " + value);
						}
					}
					writer.Close();
					s_UnsavedConfig = false;
				}
				catch (Exception e)
				{
					// A write failure is only logged; the unsaved flag stays set so the next Save
					// tries again.
					Logging.LogMessage("Config", "Failed to save config file: " + s_ConfigFile + " (" + e.Message + ").");
				}
			}
		}

		// From http://msdn.microsoft.com/en-us/library/system.security.cryptography.md5.aspx
		static byte[] GetHash(string inputString)
		{
			using (System.Security.Cryptography.HashAlgorithm algorithm = System.Security.Cryptography.MD5.Create())
			{
				return algorithm.ComputeHash(System.Text.Encoding.UTF8.GetBytes(inputString));
			}
		}

		static string GetHashString (string inputString)
		{
			StringBuilder sb = new StringBuilder();
			foreach (byte b in GetHash(inputString))
			{
				sb.Append(b.ToString("X2"));
			}
			return sb.ToString();
		}
	}
}
