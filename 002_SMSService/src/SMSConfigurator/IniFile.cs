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
				if (text.StartsWith("[") && text.EndsWith("]"))
					current = text.Substring(1, text.Length - 2).Trim();
				else if (current != null && string.Equals(current, section, StringComparison.OrdinalIgnoreCase))
				{
					int index = text.IndexOf('=');
					if (index > 0 && string.Equals(text.Substring(0, index).Trim(), key, StringComparison.OrdinalIgnoreCase))
						return text.Substring(index + 1).Trim();
				}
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
				if (text.StartsWith("[") && text.EndsWith("]"))
				{
					current = text.Substring(1, text.Length - 2).Trim();
					if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase))
						sectionEnd = i + 1;
					continue;
				}
				if (!string.Equals(current, section, StringComparison.OrdinalIgnoreCase))
					continue;
				int index = text.IndexOf('=');
				if (index > 0 && string.Equals(text.Substring(0, index).Trim(), key, StringComparison.OrdinalIgnoreCase))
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
	}
}
