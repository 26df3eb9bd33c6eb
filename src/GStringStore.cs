/*
 * Writes and reads a flat key=value&key=value text form for the public fields of an object or a
 * string dictionary. Serialize starts the text with a lone "{" and swaps '=' and '&' inside values
 * for the tokens \61 and \26. Deserialize and GetDictionaryPacked strip the "{", split on '&' and
 * undo the tokens. Keys are written unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace GServer
{
	public static class GStringStore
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
							strbld.Add("&");
						}
						else
						{
							first = false;
						}
						strbld.Add(info.Name);
						strbld.Add("=");
						// A null field value is written as "".
						string value = Convert.ToString(info.GetValue(obj));

						// A field A holding x=y&z is written as A=x\61y\26z and read back as
						// x=y&z.
						value = value.Replace("=", "\\61");
						value = value.Replace("&", "\\26");

						strbld.Add(value);
					}
				}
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
						strbld.Add("&");
					}
					else
					{
						first = false;
					}
					strbld.Add(pair.Key);
					strbld.Add("=");

					string value = pair.Value ?? "";

					value = value.Replace("=", "\\61");
					value = value.Replace("&", "\\26");

					strbld.Add(value);
				}
				return strbld.GetString();
			}
		}

		public static void Deserialize(string data, object obj)
		{
			if (string.IsNullOrEmpty(data))
				return;
			Type objType = obj.GetType();
			// Splits on '&' only, once the leading "{" from Serialize is taken off; "{" alone, from an
			// object with no fields, gives no field.
			string[] fields = data.TrimStart('{').Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string field in fields)
			{
				// Splits at the first '=', which is the key separator because values written by
				// Serialize carry no raw '='; a piece without '=' makes Substring throw.
				string key = field.Substring(0, field.IndexOf("="));
				string value = field.Substring(field.IndexOf("=") + 1);
				value = value.Replace("\\61", "=");
				value = value.Replace("\\26", "&");
				// Unknown keys are skipped; a matching value goes through GConvert.StringToObject
				// for the field's type.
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
			string[] keys = data.TrimStart('{').Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
			using (GBufferWriter bw = new GBufferWriter())
			{
				// Writes the count first, then each key and decoded value; "{" alone packs a count
				// of 0.
				bw.Write(keys.Length);
				foreach (string key in keys)
				{
					string dicKey = key.Substring(0, key.IndexOf("="));
					string value = key.Substring(key.IndexOf("=") + 1);
					value = value.Replace("\\61", "=");
					value = value.Replace("\\26", "&");
					bw.Write(dicKey);
					bw.Write(value);
				}
				return bw.ToArray();
			}
		}

		public static Dictionary<string, string> GetDictionary(string data)
		{
			if (string.IsNullOrEmpty(data))
				return null;
			// This variant expects "key:value" pairs separated by commas, unlike the '&'/'=' form
			// above.
			string[] keys = data.Split(',');
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			foreach (string key in keys)
			{
				// Key is before the first ':' and value after it; keys are not trimmed, and a
				// later duplicate key replaces the earlier one.
				string dicKey = key.Substring(0, key.IndexOf(":"));
				string value = key.Substring(key.IndexOf(":") + 1);
				value = value.Replace("\\61", "=");
				value = value.Replace("\\26", "&");
				dictionary[dicKey] = value;
			}
			return dictionary;
		}
	}
}
