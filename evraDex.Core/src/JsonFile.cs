using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace evraDex.Core {
	// The launcher's JSON files, read and written with the data contract serializer.
	internal static class JsonFile {
		// A file holding only null reads as null; a malformed one throws SerializationException.
		public static T Read<T>(string path) where T : class {
			using (FileStream stream = File.OpenRead(path)) {
				return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
			}
		}

		public static void Write<T>(string path, T value) {
			using (MemoryStream json = new MemoryStream()) {
				new DataContractJsonSerializer(typeof(T)).WriteObject(json, value);
				WriteAtomically(path, json.ToArray());
			}
		}

		// Written to a temporary file beside the target and flushed to the disk first, so the
		// target always holds either the old or the new complete content.
		public static void WriteAtomically(string path, byte[] bytes) {
			string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try {
				using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
					stream.Write(bytes, 0, bytes.Length);
					stream.Flush(true);
				}
				// File.Replace needs an existing target, and File.Move fails if there is one.
				if (File.Exists(path)) {
					File.Replace(temp, path, null);
				} else {
					File.Move(temp, path);
				}
			} finally {
				if (File.Exists(temp)) {
					File.Delete(temp);
				}
			}
		}
	}
}
