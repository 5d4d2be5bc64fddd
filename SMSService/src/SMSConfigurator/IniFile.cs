using System;
using System.Collections.Generic;
using System.IO;

namespace SMSConfigurator
{
	/// <summary>
	/// INI file read and written the way GetPrivateProfileString and WritePrivateProfileString do:
	/// section and key names are case-insensitive, a missing file, section or key gives the default,
	/// and a write replaces or adds one key and keeps every other line.
	/// </summary>
	public class IniFile
	{
		private string path;

		public IniFile(string path)
		{
			this.path = path;
		}

		public string ReadValue(string section, string key, string defaultValue)
		{
			if (!File.Exists(path))
				return defaultValue;
			string current = null;
			foreach (string line in File.ReadAllLines(path))
			{
				string text = line.Trim();
				string name = SectionName(text);
				if (name != null)
					current = name;
				else if (Same(current, section) && IsKey(text, key))
					return text.Substring(text.IndexOf('=') + 1).Trim();
			}
			return defaultValue;
		}

		public void WriteValue(string section, string key, string value)
		{
			List<string> lines = new List<string>();
			if (File.Exists(path))
				lines.AddRange(File.ReadAllLines(path));
			string current = null;
			int sectionEnd = -1;
			for (int i = 0; i < lines.Count; i++)
			{
				string text = lines[i].Trim();
				string name = SectionName(text);
				if (name != null)
				{
					current = name;
					if (Same(current, section))
						sectionEnd = i + 1;
					continue;
				}
				if (!Same(current, section))
					continue;
				if (IsKey(text, key))
				{
					lines[i] = key + "=" + value;
					File.WriteAllLines(path, lines.ToArray());
					return;
				}
				if (text.Length > 0)
					sectionEnd = i + 1;
			}
			if (sectionEnd < 0)
			{
				lines.Add("[" + section + "]");
				sectionEnd = lines.Count;
			}
			lines.Insert(sectionEnd, key + "=" + value);
			File.WriteAllLines(path, lines.ToArray());
		}

		/// <summary>
		/// The name of a "[section]" line, or null for any other line.
		/// </summary>
		private static string SectionName(string text)
		{
			if (text.StartsWith("[") && text.EndsWith("]"))
				return text.Substring(1, text.Length - 2).Trim();
			return null;
		}

		private static bool IsKey(string text, string key)
		{
			int index = text.IndexOf('=');
			return index > 0 && Same(text.Substring(0, index).Trim(), key);
		}

		private static bool Same(string name, string other)
		{
			return string.Equals(name, other, StringComparison.OrdinalIgnoreCase);
		}
	}
}
