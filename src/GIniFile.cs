/*
 * Reads and writes INI-style text as a dictionary of sections, each a dictionary of key=value
 * strings. Load fills sections line by line through GIniFile.Add and GIniSection.Add. Save writes
 * them back in the same shape with a blank line after each section, which Load skips.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GServer
{
	public class GIniSection: Dictionary<string, string>
	{
		public void Add(string line)
		{
			if (line.Length == 0)
				return;
			// Splits at the first '=', so "a=b=c" gives key "a" and value "b=c"; a repeated key
			// makes base.Add throw.
			int pos = line.IndexOf('=');
			if (pos != -1)
				base.Add(line.Substring(0, pos), line.Substring(pos + 1, line.Length - pos - 1));
			else
				throw (new Exception("Keys must have an equal sign."));
		}

		public string ToString(string key) { return (key + "=" + this[key]); }

		public string[] GetKeys()
		{
			string[] keys = new string[Count];
			int index = 0;
			foreach (KeyValuePair<string, string> kvp in this)
			{
				keys[index] = kvp.Key;
				index++;
			}
			return keys;
		}
		public bool HasKey(string key)
		{
			foreach (KeyValuePair<string, string> kvp in this)
			{
				if (kvp.Key == key)
					return true;
			}
			return false;
		}
	}

	public class GIniFile: Dictionary<string, GIniSection>
	{
		private string _FileName;
		public string FileName { get { return _FileName; } }

		public GIniFile(string file) { _FileName = file; }
		public string Add(string line)
		{
			// Trims every leading '[' and trailing ']', so "[[a]]" names section "a"; a section
			// name already present makes base.Add throw.
			if (line.StartsWith("["))
				line = line.TrimStart('[');
			if (line.EndsWith("]"))
				line = line.TrimEnd(']');
			base.Add(line, new GIniSection());
			return line;
		}

		public bool Load()
		{
			// A missing file counts as success and leaves the sections as they are.
			if (Exists() == false)
				return true;
			// Any throw, including the format errors below, makes Load return false and keeps the
			// sections read so far; even a blank line before the first section fails it.
			try
			{
				StreamReader iniFile = new StreamReader(_FileName);
				string currentRoot = "";
				while (iniFile.Peek() != -1)
				{
					string line = iniFile.ReadLine();
					if (line == null) continue;
					if (line.StartsWith("[") && line.EndsWith("]"))
						currentRoot = Add(line);
					else if (currentRoot.Length > 0)
						this[currentRoot].Add(line);
					else
						throw (new Exception("Ini file must start with a section."));
				}
				iniFile.Close();
				return true;
			}
			catch
			{
				return false;
			}
		}

		public bool Save()
		{
			try
			{
				StreamWriter iniFile = new StreamWriter(_FileName);
				foreach (string section in Keys)
				{
					iniFile.WriteLine("[" + section + "]");
					foreach (string key in this[section].Keys)
					{
						iniFile.WriteLine(key + "=" + this[section][key]);
					}
					iniFile.WriteLine();
					iniFile.Flush();
				}
				iniFile.Close();
				return true;
			}
			catch
			{
				return false;
			}
		}

		public bool Exists() { return File.Exists(_FileName); }
		public bool Delete()
		{
			try
			{
				File.Delete(_FileName);
				Clear();
				return true;
			}
			catch
			{
				return false;
			}
		}
		public bool Move(string path)
		{
			try
			{
				File.Move(_FileName, path);
				// FileName changes only after File.Move succeeds.
				_FileName = path;
				return true;
			}
			catch
			{
				return false;
			}
		}

		public string[] GetSections()
		{
			string[] sections = new string[Count];
			int index = 0;
			foreach (KeyValuePair<string, GIniSection> kvp in this)
			{
				sections[index] = kvp.Key;
				index++;
			}
			return sections;
		}
		public bool HasSection(string section)
		{
			foreach (KeyValuePair<string, GIniSection> kvp in this)
			{
				if (kvp.Key == section)
					return true;
			}
			return false;
		}
	}
}
