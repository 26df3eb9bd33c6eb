/*
 * Converts between flat JSON objects of string values and either the public fields of an object or
 * a string dictionary, and builds nested JSON text through GJsonObject trees. Both Serialize
 * overloads write every value as a quoted string with GStringBuilder. Deserialize, GetDictionary
 * and GetDictionaryPacked share split and unquote to take pairs apart, then set fields through
 * GConvert, store the strings or pack them. GJsonObject and GJsonList render their children
 * recursively, and GJsonCommand groups entries under Command and Error children.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace GServer
{
	public static class GJson
	{

		public static string Serialize(object obj)
		{
			Type objType = obj.GetType();
			using (GStringBuilder strbld = new GStringBuilder())
			{
				strbld.Add("{");
				bool first = true;
				foreach (FieldInfo info in objType.GetFields())
				{
					if (info.IsPublic)
					{
						if (!first)
						{
							strbld.Add(",");
						}
						else
						{
							first = false;
						}
						strbld.Add("\"");
						strbld.Add(info.Name);
						strbld.Add("\":\"");
						// Backslashes and control characters are not handled; a null value is written
						// as "".
						string value = Convert.ToString(info.GetValue(obj));
						// A field holding a"b is written as "Name":"a\"b", which Deserialize turns
						// back into a"b.
						strbld.Add(value.Replace("\"", "\\\""));
						strbld.Add("\"");

					}
				}
				strbld.Add("}");
				return strbld.GetString();
			}
		}

		public static string Serialize(Dictionary<string, string> dic)
		{
			using (GStringBuilder strbld = new GStringBuilder())
			{
				strbld.Add("{");
				bool first = true;
				foreach (KeyValuePair<string, string> pair in dic)
				{
					if (!first)
					{
						strbld.Add(",");
					}
					else
					{
						first = false;
					}
					strbld.Add("\"");
					strbld.Add(pair.Key);
					strbld.Add("\":\"");
					string value = pair.Value ?? "";
					strbld.Add(value.Replace("\"", "\\\""));
					strbld.Add("\"");

				}
				strbld.Add("}");
				return strbld.GetString();
			}
		}

		/// <summary>
		/// Splits the text inside the braces at each comma that starts a new "key": pair, so a comma
		/// inside a value stays in it; empty braces give no pairs.
		/// </summary>
		private static string[] split(string data)
		{
			return data.Trim() == "" ? new string[0] : Regex.Split(data, ",(?=\\s*\"[^\"]*\"\\s*:)");
		}

		/// <summary>
		/// Takes off one quote at each end, so that an escaped quote at the end of a value stays.
		/// </summary>
		private static string unquote(string value)
		{
			if (value.StartsWith("\"")) value = value.Substring(1);
			if (value.EndsWith("\"")) value = value.Substring(0, value.Length - 1);
			return value;
		}

		public static void Deserialize(string data, object obj)
		{
			if (string.IsNullOrEmpty(data))
				return;
			Type objType = obj.GetType();
			// Nested objects still break into wrong fields.
			string data2 = data.TrimStart('{');
			data2 = data2.TrimEnd('}');
			// For {"Id":"7","Text":"a, b"} this gives the pieces "Id":"7" and "Text":"a, b", and
			// after trimming and unquote the second value is a, b.
			string[] fields = split(data2);
			foreach (string field in fields)
			{
				// Key is everything before the first ':' and value everything after, so a colon
				// inside a value is kept; a piece with no ':' makes Substring throw.
				string key = field.Substring(0, field.IndexOf(":"));
				string value = field.Substring(field.IndexOf(":") + 1);
				key = key.Trim(' ');
				key = key.Trim('\"');
				value = value.Trim(' ');
				value = unquote(value);
				value = value.Replace("\\\"", "\"");
				// Keys that match no public field are skipped; GetField matches names
				// case-sensitively.
				FieldInfo info = objType.GetField(key);
				if (info != null)
				{
					info.SetValue(obj, GConvert.StringToObject(value, info.FieldType));
				}
			}
		}

		public static byte[] GetDictionaryPacked(string data)
		{
			if (string.IsNullOrEmpty(data))
				return null;
			string data2 = data.TrimStart('{');
			data2 = data2.TrimEnd('}');
			string[] keys = split(data2);
			using (GBufferWriter bw = new GBufferWriter())
			{
				// The pair count is written first, then each key and value in turn; "{}" packs a
				// count of 0, while null or empty input returns null.
				bw.Write(keys.Length);
				foreach (string key in keys)
				{
					string dicKey = key.Substring(0, key.IndexOf(":"));
					string dicValue = key.Substring(key.IndexOf(":") + 1);
					dicKey = dicKey.Trim(' ');
					dicKey = dicKey.Trim('\"');
					dicValue = dicValue.Trim(' ');
					dicValue = unquote(dicValue);
					dicValue = dicValue.Replace("\\\"", "\"");

					bw.Write(dicKey);
					bw.Write(dicValue);
				}

				return bw.ToArray();
			}
		}

		public static Dictionary<string, string> GetDictionary(string data)
		{
			if (string.IsNullOrEmpty(data))
				return null;
			string data2 = data.TrimStart('{');
			data2 = data2.TrimEnd('}');
			string[] keys = split(data2);
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			foreach (string key in keys)
			{
				string dicKey = key.Substring(0, key.IndexOf(":"));
				string dicValue = key.Substring(key.IndexOf(":") + 1);
				dicKey = dicKey.Trim(' ');
				dicKey = dicKey.Trim('\"');
				dicValue = dicValue.Trim(' ');
				dicValue = unquote(dicValue);
				dicValue = dicValue.Replace("\\\"", "\"");

				// A repeated key keeps the last value.
				dictionary[dicKey] = dicValue;
			}

			return dictionary;
		}
	}

	/// <summary>
	/// A node of a JSON tree: named child objects in ObjectList come out before the fields in
	/// FieldList, and both lists are created only on first use.
	/// </summary>
	public class GJsonObject: IDisposable
	{
		public List<GJsonObject> ObjectList;
		public Dictionary<string, string> FieldList;
		public string Name = "";

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				Name = null;
				if (ObjectList != null)
				{
					// Children are dropped from the list, not disposed.
					ObjectList.Clear();
					ObjectList = null;
				}
				if (FieldList != null)
				{
					FieldList.Clear();
					FieldList = null;

				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}

		public GJsonObject AddObject(string objName)
		{
			if (ObjectList == null)
			{
				ObjectList = new List<GJsonObject>();
			}

			// Each call adds a new child even when the name is already used, so two calls with one
			// name render two entries.
			GJsonObject obj = new GJsonObject() { Name = objName };
			ObjectList.Add(obj);
			return obj;
		}

		public void AddField(string name, string value)
		{
			if (FieldList == null)
			{
				FieldList = new Dictionary<string, string>();
			}

			FieldList[name] = value;
		}

		public virtual string GetString()
		{
			// An unnamed node opens as a bare object, a named one as "Name": { so it can sit
			// inside its parent; for Name "" and one field a=1 the result is { "a": "1"}.
			string json = (Name == "" ? "{" : "\"" + Name + "\": {");

			if (ObjectList != null && ObjectList.Count > 0)
			{
				for (int i = 0; i < ObjectList.Count; i++)
				{
					// A child with no entries gives "" and is left out, separator and all.
					string child = ObjectList[i].GetString();
					if (child == "")
						continue;
					// The last character shows whether anything has been written since the opening
					// brace, which chooses ", " or " " as the separator.
					if (json[json.Length - 1] != '{')
					{
						json += ", ";
					}
					else
					{
						json += " ";
					}
					json += child;
				}
			}
			if (FieldList != null && FieldList.Count > 0)
			{
				foreach (KeyValuePair<string, string> pair in FieldList)
				{
					if (json[json.Length - 1] != '{')
					{
						json += ", ";
					}
					else
					{
						json += " ";
					}
					if (pair.Value != null && pair.Value != "")
					{
						// Values starting with '[' or '{' are inserted raw as nested JSON; other
						// values are quoted, with backslashes and quotes escaped.
						if (pair.Value[0] == '[' || pair.Value[0] == '{')
						{
							json += "\"" + pair.Key + "\": " + pair.Value;
						}
						else
						{
							json += "\"" + pair.Key + "\": \"" + pair.Value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
						}
					}
					else
					{
						// Null and empty values both come out as an empty quoted string.
						json += "\"" + pair.Key + "\": \"" + pair.Value + "\"";
					}
				}
			}

			// An object with no entries yields "" rather than "{}"; its parent leaves it out.
			if (json[json.Length - 1] == '{')
			{
				return "";
			}

			json += "}";

			return json;
		}

		public virtual byte[] GetData()
		{
			return System.Text.Encoding.UTF8.GetBytes(GetString());
		}
	}

	public class GJsonCommand: GJsonObject
	{
		public GJsonObject Command;
		public GJsonObject Error;

		/// <summary>
		/// The Command child is created on first use, so its place in ObjectList depends on whether
		/// Command or Error was added first.
		/// </summary>
		public void AddComField(string name, string value)
		{
			if (Command == null)
			{
				Command = AddObject("Command");
			}

			Command.AddField(name, value);
		}

		public void AddErrorField(string name, string value)
		{
			if (Error == null)
			{
				Error = AddObject("Error");
			}

			Error.AddField(name, value);
		}

		public void AddError(IJsonError err)
		{
			if (Error == null)
			{
				Error = AddObject("Error");
			}

			// Repeat calls overwrite Type, Code and Text, since AddField sets by key.
			Error.AddField("Type", err.ErrorType);
			Error.AddField("Code", err.ErrorCode);
			Error.AddField("Text", err.ErrorText);
		}

		public override string GetString()
		{
			// Without a Command or Error child nothing is written, even if fields were added
			// through AddField or AddObject.
			if (Command == null && Error == null)
				return "";
			return base.GetString();
		}
	}

	public class GJsonList: IDisposable
	{
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				Name = null;
				ObjectList.Clear();
				ObjectList = null;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
		public string Name = "";

		public List<GJsonObject> ObjectList = new List<GJsonObject>();

		public GJsonList(string name) { Name = name; }
		public GJsonObject AddObject(string name)
		{
			GJsonObject obj = new GJsonObject() { Name = name };
			ObjectList.Add(obj);
			return obj;
		}

		public string GetString()
		{
			// Renders children as array elements, each with its own "Name": prefix; a list with no
			// non-empty child yields "".
			string json = (Name == "" ? "[" : "\"" + Name + "\": [");

			if (ObjectList != null && ObjectList.Count > 0)
			{
				for (int i = 0; i < ObjectList.Count; i++)
				{
					string child = ObjectList[i].GetString();
					if (child == "")
						continue;
					if (json[json.Length - 1] != '[')
					{
						json += ", ";
					}
					else
					{
						json += " ";
					}
					json += child;
				}
			}

			if (json[json.Length - 1] == '[')
			{
				return "";
			}

			json += "]";

			return json;
		}
		public byte[] GetData()
		{
			return System.Text.Encoding.UTF8.GetBytes(GetString());
		}
	}
}
