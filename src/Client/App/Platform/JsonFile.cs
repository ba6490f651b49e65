/*
 * Holds the file's JSON object in memory and writes the whole object back on every Set. One lock
 * guards both the object and the file access.
 */
using System.IO;
using Newtonsoft.Json.Linq;

namespace Shared.Client.App.Platform
{
	/// <summary>
	/// A JSON object kept in a file of the data folder; every change is written at once.
	/// </summary>
	public class JsonFile
	{
		private readonly string _path;
		private readonly object _lock = new object();
		private JObject _values;

		public JsonFile(string path)
		{
			_path = path;
			Reload();
		}

		public void Reload()
		{
			lock (_lock)
			{
				// A missing file starts as an empty object; text that is not a JSON object makes
				// Parse throw.
				_values = File.Exists(_path) ? JObject.Parse(File.ReadAllText(_path)) : new JObject();
			}
		}

		public T Get<T>(string name)
		{
			lock (_lock)
			{
				var value = _values[name];
				// An absent entry and a JSON null both give default(T), such as false for bool or
				// null for a string.
				return value == null || value.Type == JTokenType.Null ? default : value.ToObject<T>();
			}
		}

		public void Set(string name, object value)
		{
			lock (_lock)
			{
				if (value == null)
				{
					_values.Remove(name);
				}
				else
				{
					_values[name] = JToken.FromObject(value);
				}

				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
				File.WriteAllText(_path, _values.ToString());
			}
		}

		public void Wipe()
		{
			lock (_lock)
			{
				_values = new JObject();
				File.Delete(_path);
			}
		}
	}
}
