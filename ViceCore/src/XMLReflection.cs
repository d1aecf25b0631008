using System;
using System.IO;
using System.Xml.Serialization;

namespace Vice.Core
{
	// A helper that automatically saves, loads and creates class objects
	// that have a default ctor and are XML serializable.
	public static class XmlReflection
	{
		/// <summary>
		/// Set only by Initialise; ConfigPath dereferences it, so Initialise must run before any
		/// load or save that has no save directory.
		/// </summary>
		private static Type m_ObjectTypeInExe;
		private static string m_ConfigPath;

		private static string ConfigPath
		{
			get
			{
				// Lookup the known config path for this application
				if (m_ConfigPath == null)
				{
					// The folder is named after the assembly file holding the given type, without
					// extension, so every type from the same executable resolves to the same
					// folder.
					string sExeName = Path.GetFileNameWithoutExtension(m_ObjectTypeInExe.Assembly.Location);
					string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
					path = Path.Combine(path, sExeName);
					// Does the directory exist?
					if (!Directory.Exists(path))
					{
						// Created once on first use; later calls return the cached path without
						// checking the folder still exists.
						Directory.CreateDirectory(path);
					}
					m_ConfigPath = path;
				}
				// Return the internal path
				return m_ConfigPath;
			}
		}

		// Create a safe save filepath using the config path and a save ID
		private static string CreateSavePath(string save_id, string save_directory = null)
		{
			// The save id becomes the file name unchanged, so it must be a valid file name; ".xml"
			// is always appended.
			string strSaveFile = save_id + ".xml";
			if (save_directory != null)
			{
				// An explicit directory bypasses ConfigPath entirely, so Initialise is not needed
				// on this path and the directory is not created.
				return Path.Combine(save_directory, strSaveFile);
			}
			return Path.Combine(ConfigPath, strSaveFile);
		}

		// Called to specify an object type in the executable (i.e the startup class).
		// Used as the basis for constructing the root config path under local user in AppData
		public static void Initialise(Type object_type_in_exe)
		{
			m_ObjectTypeInExe = object_type_in_exe;
		}

		// Called to attempt to load an XML serialized object from disk using the specified save id
		public static void LoadObject<T>(ref T target, string save_id, Type[] known_types = null, string save_directory = null)
		{
			// Generate the save path
			string strSavePath = CreateSavePath(save_id, save_directory);
			// Check if the file exists
			if (File.Exists(strSavePath))
			{
				// File exists, attempt to load it
				try
				{
					// Any failure to open or parse is swallowed, leaving target as passed in; a
					// half-read stream is not closed on that path.
					XmlSerializer serializer = new XmlSerializer(typeof(T), known_types);
					FileStream file_stream = new FileStream(strSavePath, FileMode.Open);
					target = (T)serializer.Deserialize(file_stream);
					file_stream.Close();
					file_stream.Dispose();
				}
				catch
				{
				}
				// Did we succeed to load it and it supports the callback?
				if (target != null)
				{
					// Notify
					var watcher = target as IWantPostLoadNotification;
					// PostLoad runs whenever target is non-null after the attempt, which also
					// includes a non-null value the caller passed in when the file failed to load.
					if (watcher != null)
					{
						watcher.PostLoad();
					}
				}
			}
			// If we couldn't load a valid root..
			if (target == null)
			{
				// Create one
				target = (T)Activator.CreateInstance(typeof(T));
				// Notify
				var watcher = target as IWantPostNewNotification;
				// A fresh default instance is made only when nothing was loaded and the caller
				// passed null; T needs a public parameterless constructor.
				if (watcher != null)
				{
					watcher.PostNew();
				}
			}
			// Call the setup callback?
			if (target != null)
			{
				// PostSetup runs last on every path, after either PostLoad or PostNew.
				var watcher = target as IWantPostSetupNotification;
				if (watcher != null)
				{
					watcher.PostSetup();
				}
			}
		}

		// Called to attempt to load an XML serialized object from disk using the specified save id
		public static object LoadObject(Type object_type, string save_id, Type[] known_types = null, string save_directory = null)
		{
			// Create undefined.
			object target = null;
			// Generate the save path
			string strSavePath = CreateSavePath(save_id, save_directory);
			// Check if the file exists
			if (File.Exists(strSavePath))
			{
				// File exists, attempt to load it
				XmlSerializer serializer = new XmlSerializer(object_type, known_types);
				// Unlike the generic overload, parse and IO errors propagate to the caller here.
				FileStream file_stream = new FileStream(strSavePath, FileMode.Open);
				target = serializer.Deserialize(file_stream);
				file_stream.Close();
				file_stream.Dispose();
				// Did we succeed to load it and it supports the callback?
				if (target != null)
				{
					// Notify
					var watcher = target as IWantPostLoadNotification;
					if (watcher != null)
					{
						watcher.PostLoad();
					}
				}
			}
			// If we couldn't load a valid root..
			if (target == null)
			{
				// Create one
				target = Activator.CreateInstance(object_type);
				// Notify
				var watcher = target as IWantPostNewNotification;
				if (watcher != null)
				{
					watcher.PostNew();
				}
			}
			// Call the setup callback?
			if (target != null)
			{
				var watcher = target as IWantPostSetupNotification;
				if (watcher != null)
				{
					watcher.PostSetup();
				}
			}
			// Never null unless the type cannot be instantiated, in which case Activator throws
			// instead.
			return target;
		}

		// Called to Save the specified object to an XML serialized form on disk using the specified save id.
		public static void SaveObject<T>(T target, string save_id, Type[] known_types = null, string save_directory = null)
		{
			// Generate the save path
			string strSavePath = CreateSavePath(save_id, save_directory);
			// Save away the system.
			XmlSerializer serializer = new XmlSerializer(typeof(T), known_types);
			// StreamWriter overwrites any existing file; an exception while serializing leaves the
			// writer open and the file truncated.
			StreamWriter file_stream = new StreamWriter(strSavePath);
			serializer.Serialize(file_stream, target);
			file_stream.Close();
			file_stream.Dispose();
		}

		// Called to Save the specified object to an XML serialized form on disk using the specified save id.
		public static void SaveObject(object target, string save_id, Type[] known_types = null, string save_directory = null)
		{
			// Generate the save path
			string strSavePath = CreateSavePath(save_id, save_directory);
			// Save away the system.
			XmlSerializer serializer = new XmlSerializer(target.GetType(), known_types);
			// Serializes by the runtime type of target rather than a static type, so a null target
			// throws here.
			StreamWriter file_stream = new StreamWriter(strSavePath);
			serializer.Serialize(file_stream, target);
			file_stream.Close();
			file_stream.Dispose();
		}
	}
}
