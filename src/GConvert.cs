/*
 * Converts the program's simple value types (integers, float, double, bool, string, DateTime,
 * Guid, UIN and byte arrays) to and from raw bytes and text, and converts string maps to and from
 * flat JSON and form-style text. Scalars become bytes through BitConverter, Encoding.Unicode or
 * their own byte methods. They come back through To* readers that check the length and give a zero
 * or empty value when it does not fit, and the typed empty values come from ToDefault. Lists and
 * string arrays use GBufferWriter and GBufferReader, with an Int32 count before the elements. Text
 * parsing runs through StringToObject, which picks the string reader for the target type, while
 * ObjectToString and the ToString overloads go the other way. The class keeps no state apart from
 * the public SimpleTypes list, which gates the generic list methods.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace GServer
{
    public static class GConvert
    {
        #region Словари~

        /// <summary>
        /// Builds a flat JSON object by string concatenation. Keys and values go between quotes,
        /// with a backslash before each quote or backslash inside them. Every value is written as
        /// a JSON string, e.g. {a=1} gives {"a":"1"}. An empty map gives "{}".
        /// </summary>
        public static string DictionaryToJson(Dictionary<string, string> list)
        {
            string res = "{";
            foreach (KeyValuePair<string, string> s in list)
            {
                // res equals "{" only before the first pair, because every pair adds at least
                // "\"\":\"\"", so each later pair gets a leading comma.
                if (res != "{")
                {
                    res += ",";
                }
                // Backslashes are replaced before quotes so that the backslash added in front of a
                // quote is not doubled again; a value of a"b becomes "a\"b". Only these two
                // characters are escaped, and JsonToDictionary reverses exactly that, so this
                // output reads back to the same map.
                res += "\"" + s.Key.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\":\"" + (s.Value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            }
            res += "}";
            return res;
        }

        /// <summary>
        /// Splits form-style text such as "a=1&amp;b=2" into a map in one pass over the characters.
        /// inKey collects key text up to the first '=', and inValue collects value text up to the
        /// next '&amp;' or the end. No percent or '+' decoding is done. ss must not be null, and an
        /// empty string gives an empty map. Trace of "a=1&amp;b=2": 'a' opens the key, '=' switches
        /// to the value, '1' is collected, '&amp;' stores a=1, and b=2 is stored when the last
        /// character '2' is reached.
        /// </summary>
        public static Dictionary<string, string> HttpPostToDictionary(string ss)
        {
            bool inKey = false;
            bool inValue = false;

            string key = "";
            string value = "";

            Dictionary<string, string> dd = new Dictionary<string, string>();

            for (int i = 0; i < ss.Length; i++)
            {
                // Index 0 always opens a key, so its character is taken as key text even when it
                // is '=' or '&'; "=x" therefore stores nothing.
                if (i == 0)
                {
                    inKey = true;
                    inValue = false;
                    key += ss[i];
                }
                else if (inKey && ss[i] == '=')
                {
                    inKey = false;
                    inValue = true;
                    // A '=' in the last position would otherwise store nothing, since no later
                    // character reaches a storing branch; so "a=" gives {a:""}.
                    if (i == ss.Length - 1)
                        dd[key] = "";
                }
                else if (inKey)
                {
                    // Key text keeps growing until a '=' arrives, so a second '&' right after a
                    // pair becomes key text: "a=1&&b=2" stores the keys a and "&b".
                    key += ss[i];
                }
                else if (inValue && i == ss.Length - 1)
                {
                    // The last character ends the final pair. It is appended unless it is '&', so
                    // "a=1&" and "a=1" both give {a:"1"}.
                    if (ss[i] != '&')
                    {
                        value += ss[i];
                    }
                    dd[key] = value;
                    key = "";
                    value = "";
                    inKey = false;
                    inValue = false;
                }
                else if (inValue && ss[i] == '&')
                {
                    // The indexer overwrites, so a repeated key keeps its later value. The key may
                    // also be empty, as in "a=1&=2".
                    dd[key] = value;
                    key = "";
                    value = "";
                    inKey = true;
                    inValue = false;
                }
                else if (inValue)
                {
                    // Inside a value, '=' is ordinary text: "a=b=c" gives {a:"b=c"}.
                    value += ss[i];
                }
            }
            // Key text still open at the end, with no '=', is never stored: "a=1&b" gives only
            // {a:"1"}.
            return dd;
        }

        /// <summary>
        /// A small state machine for flat JSON with string keys and string values. expectKey and
        /// expectValue mean a key or value is expected next; inKey and inValue mean reading inside a
        /// quoted key or value. Characters outside quotes other than { , : } are skipped. So an unquoted value such as 5
        /// or true is stored as "", and a nested object's keys merge into the same map.
        /// </summary>
        public static Dictionary<string, string> JsonToDictionary(string ss)
        {
            bool expectKey = false;
            bool expectValue = false;

            bool inKey = false;
            bool inValue = false;

            bool escaped = false;

            string key = "";
            string value = "";

            Dictionary<string, string> dd = new Dictionary<string, string>();

            for (int i = 0; i < ss.Length; i++)
            {
                // Structural characters count only outside quotes (inKey and inValue false), so a
                // ',' or '}' inside a string stays part of the text.
                if ((!inKey) && (!inValue) && (ss[i] == '{' || ss[i] == ','))
                {
                    // A ',' stores whatever key and value are pending and clears them, and a later
                    // duplicate key overwrites. Trace of {"a":"1","b":"2"}: '{' expects a key, the
                    // quoted a is read, ':' expects a value, the quoted 1 is read, ',' stores a=1,
                    // and the closing '}' stores b=2.
                    if (ss[i] == ',')
                    {
                        dd[key] = value;
                        key = "";
                        value = "";
                    }

                    expectKey = true;
                    expectValue = false;
                    inKey = false;
                    inValue = false;
                }
                else if ((!inKey) && (!inValue) && ss[i] == '}')
                {
                    // Nothing was read since '{' or ',' when a key is still expected, as in "{}".
                    if (!expectKey)
                        dd[key] = value;
                    key = "";
                    value = "";
                    expectKey = false;
                    expectValue = false;
                    inKey = false;
                    inValue = false;
                }
                else if ((!inKey) && (!inValue) && (ss[i] == ':'))
                {
                    expectKey = false;
                    expectValue = true;
                    inKey = false;
                    inValue = false;
                }
                else if (expectKey && ss[i] == '\"')
                {
                    inKey = true;
                    // The key buffer is cleared at its opening quote, not at ':'. So a nested '{'
                    // after "a": starts a fresh key, and the outer key a is never stored.
                    key = "";
                    expectKey = false;
                    expectValue = false;
                    inValue = false;
                }
                else if (expectValue && ss[i] == '\"')
                {
                    inValue = true;
                    value = "";
                    inKey = false;
                    expectKey = false;
                    expectValue = false;
                }
                else if (inKey)
                {
                    // A backslash makes the next character literal with no escape decoding. "\""
                    // gives a quote, but "\n" gives the letter n. escaped is shared by keys and
                    // values and is cleared after one character.
                    if (escaped)
                    {
                        key += ss[i];
                        escaped = false;
                    }
                    else if (ss[i] == '\\')
                    {
                        escaped = true;
                    }
                    else if (ss[i] == '\"')
                    {
                        // Closing the key clears every flag, so later quotes are skipped until a
                        // ':' sets expectValue. With the colon missing, the value text is not read
                        // and the pair is stored as the key with "".
                        inValue = false;
                        inKey = false;
                        expectKey = false;
                        expectValue = false;
                    }
                    else
                    {
                        key += ss[i];
                    }
                }
                else if (inValue)
                {
                    if (escaped)
                    {
                        value += ss[i];
                        escaped = false;
                    }
                    else if (ss[i] == '\\')
                    {
                        escaped = true;
                    }
                    else if (ss[i] == '\"')
                    {
                        // The finished value waits in value until the following ',' or '}' stores
                        // it together with key.
                        inValue = false;
                        inKey = false;
                        expectKey = false;
                        expectValue = false;
                    }
                    else
                    {
                        value += ss[i];
                    }
                }
            }
            // Null ss throws at ss.Length. Text with no '{' never expects a key and stores
            // nothing, and a pair not followed by ',' or '}' is never stored, so a cut-off object
            // loses its last pair.
            return dd;
        }

        #endregion

        #region Списки~

        /// <summary>
        /// These are the element types GetBytes&lt;E&gt; and ToList&lt;E&gt; accept, checked by
        /// exact type; any other E makes GetBytes&lt;E&gt; return null and ToList&lt;E&gt; an empty
        /// list. A type added here also needs a branch in both loops; otherwise only the count is
        /// written and nothing is read back.
        /// </summary>
        public static List<Type> SimpleTypes = new List<Type> { typeof(string), typeof(int), typeof(uint), typeof(short), typeof(ushort), typeof(long), typeof(ulong), typeof(byte), typeof(sbyte), typeof(bool),
        typeof(float), typeof(double), typeof(byte[]), typeof(DateTime), typeof(UIN), typeof(Guid) };

        /// <summary>
        /// Writes an Int32 element count and then each element through the matching
        /// GBufferWriter.Write overload, the layout ToList&lt;E&gt; reads back. A null list is
        /// written as count 0, so it reads back as an empty list, not null.
        /// </summary>
        public static byte[] GetBytes<E>(List<E> list)
        {
            if (SimpleTypes.Contains(typeof(E)))
            {
                if (list == null)
                {
                    list = new List<E>();
                }

                using (GBufferWriter gbw = new GBufferWriter())
                {
                    gbw.Write(list.Count);
                    foreach (E s in list)
                    {
                        if (typeof(E) == typeof(int))
                        {
                            // The cast goes through object because E cannot be cast straight to a
                            // concrete type; the typeof check above ensures the runtime type
                            // matches.
                            gbw.Write((int)(object)s);
                        }
                        else if (typeof(E) == typeof(short))
                        {
                            gbw.Write((short)(object)s);
                        }
                        else if (typeof(E) == typeof(long))
                        {
                            gbw.Write((long)(object)s);
                        }
                        else if (typeof(E) == typeof(UIN))
                        {
                            gbw.Write((UIN)(object)s);
                        }
                        else if (typeof(E) == typeof(Guid))
                        {
                            gbw.Write((Guid)(object)s);
                        }
                        else if (typeof(E) == typeof(byte))
                        {
                            gbw.Write((byte)(object)s);
                        }
                        else if (typeof(E) == typeof(bool))
                        {
                            gbw.Write((bool)(object)s);
                        }
                        else if (typeof(E) == typeof(float))
                        {
                            gbw.Write((float)(object)s);
                        }
                        else if (typeof(E) == typeof(double))
                        {
                            gbw.Write((double)(object)s);
                        }
                        else if (typeof(E) == typeof(byte[]))
                        {
                            gbw.Write((byte[])(object)s);
                        }
                        else if (typeof(E) == typeof(string))
                        {
                            gbw.Write((string)(object)s);
                        }
                        else if (typeof(E) == typeof(DateTime))
                        {
                            gbw.Write((DateTime)(object)s);
                        }
                        else if (typeof(E) == typeof(uint))
                        {
                            gbw.Write((uint)(object)s);
                        }
                        else if (typeof(E) == typeof(ushort))
                        {
                            gbw.Write((ushort)(object)s);
                        }
                        else if (typeof(E) == typeof(ulong))
                        {
                            gbw.Write((ulong)(object)s);
                        }
                        else if (typeof(E) == typeof(sbyte))
                        {
                            gbw.Write((sbyte)(object)s);
                        }
                    }
                    return gbw.ToArray();
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the layout GetBytes&lt;E&gt; writes: an Int32 count, then count elements, each
        /// read with the GBufferReader method for E.
        /// </summary>
        public static List<E> ToList<E>(byte[] data)
        {
            // Under four bytes there is no room for the Int32 count, so such input gives an empty
            // list, as do null data and an unsupported E.
            if ((data != null) && (data.Length > 3) && (SimpleTypes.Contains(typeof(E))))
            {
                using (GBufferReader gbr = new GBufferReader(data))
                {
                    int count = gbr.ReadInt32();
                    // The capacity comes from a count read out of the data, so it is clamped. A
                    // negative count gives 0 and an empty result, and a count of 1,000,000 in a
                    // 20-byte array reserves only 20 slots up front.
                    List<E> list = new List<E>(Math.Max(0, Math.Min(count, data.Length)));
                    for (int i = 0; i < count; i++)
                    {
                        if (typeof(E) == typeof(int))
                        {
                            list.Add((E)(object)gbr.ReadInt32());
                        }
                        else if (typeof(E) == typeof(short))
                        {
                            list.Add((E)(object)gbr.ReadInt16());
                        }
                        else if (typeof(E) == typeof(long))
                        {
                            list.Add((E)(object)gbr.ReadInt64());
                        }
                        else if (typeof(E) == typeof(UIN))
                        {
                            list.Add((E)(object)gbr.ReadUIN());
                        }
                        else if (typeof(E) == typeof(Guid))
                        {
                            list.Add((E)(object)gbr.ReadGuid());
                        }
                        else if (typeof(E) == typeof(byte))
                        {
                            list.Add((E)(object)gbr.ReadByte());
                        }
                        else if (typeof(E) == typeof(bool))
                        {
                            list.Add((E)(object)gbr.ReadBoolean());
                        }
                        else if (typeof(E) == typeof(float))
                        {
                            list.Add((E)(object)gbr.ReadSingle());
                        }
                        else if (typeof(E) == typeof(double))
                        {
                            list.Add((E)(object)gbr.ReadDouble());
                        }
                        else if (typeof(E) == typeof(byte[]))
                        {
                            list.Add((E)(object)gbr.ReadBytes());
                        }
                        else if (typeof(E) == typeof(string))
                        {
                            list.Add((E)(object)gbr.ReadString());
                        }
                        else if (typeof(E) == typeof(DateTime))
                        {
                            list.Add((E)(object)gbr.ReadDateTime());
                        }
                        else if (typeof(E) == typeof(uint))
                        {
                            list.Add((E)(object)gbr.ReadUInt32());
                        }
                        else if (typeof(E) == typeof(ushort))
                        {
                            list.Add((E)(object)gbr.ReadUInt16());
                        }
                        else if (typeof(E) == typeof(ulong))
                        {
                            list.Add((E)(object)gbr.ReadUInt64());
                        }
                        else if (typeof(E) == typeof(sbyte))
                        {
                            list.Add((E)(object)gbr.ReadSByte());
                        }
                    }
                    return list;
                }
            }
            // Failure gives an empty list, never null, while GetBytes<E> returns null for an
            // unsupported type.
            return new List<E>(0);
        }

        /// <summary>
        /// Same layout as GetBytes&lt;string&gt;(list): an Int32 count, then each string through
        /// GBufferWriter.Write(string). Either output can be read by ToStringArray or
        /// ToList&lt;string&gt;. An empty array writes only the count.
        /// </summary>
        public static byte[] GetBytes(string[] value)
        {
            if (value == null)
            {
                return null;
            }

            using (GBufferWriter gbw = new GBufferWriter())
            {
                gbw.Write(value.Length);
                foreach (string s in value)
                {
                    gbw.Write(s);
                }

                return gbw.ToArray();
            }
        }

        /// <summary>
        /// Reverses GetBytes(string[]): null gives null, and an empty array comes back as an empty
        /// array.
        /// </summary>
        public static string[] ToStringArray(byte[] value)
        {
            if (value == null)
            {
                return null;
            }

            using (GBufferReader gbr = new GBufferReader(value))
            {
                int count = gbr.ReadInt32();
                // Same clamp as in ToList<E>: the reserved capacity never exceeds the byte length,
                // and a negative count yields an empty array.
                List<string> result = new List<string>(Math.Max(0, Math.Min(count, value.Length)));
                for (int i = 0; i < count; i++)
                {
                    result.Add(gbr.ReadString());
                }
                return result.ToArray();
            }
        }
        #endregion

        #region GetBytes

        /// <summary>
        /// Picks the typed GetBytes overload by the value's runtime type. The output carries no
        /// type tag, so the reader must know the type, as ToObject&lt;T&gt; does. null, and any
        /// type not tested here such as decimal or char, give null.
        /// </summary>
        public static byte[] GetBytes(object value)
        {
            if (value == null)
            {
                return null;
            }
            if (value is int)
            {
                return GetBytes((int)value);
            }
            else if (value is short)
            {
                return GetBytes((short)value);
            }
            else if (value is long)
            {
                return GetBytes((long)value);
            }
            else if (value is UIN)
            {
                return GetBytes((UIN)value);
            }
            else if (value is Guid)
            {
                return GetBytes((Guid)value);
            }
            else if (value is byte)
            {
                return GetBytes((byte)value);
            }
            else if (value is bool)
            {
                return GetBytes((bool)value);
            }
            else if (value is float)
            {
                return GetBytes((float)value);
            }
            else if (value is double)
            {
                return GetBytes((double)value);
            }
            else if (value.GetType() == typeof(byte[]))
            {
                // The byte array is returned as the same instance, so later changes to it show
                // through the result.
                return (byte[])value;
            }
            else if (value is string)
            {
                // Routed through GetBytes(string), so an empty string gives null as well.
                return GetBytes((string)value);
            }
            else if (value is DateTime)
            {
                return GetBytes((DateTime)value);
            }
            else if (value is uint)
            {
                return GetBytes((uint)value);
            }
            else if (value is ushort)
            {
                return GetBytes((ushort)value);
            }
            else if (value is ulong)
            {
                return GetBytes((ulong)value);
            }
            else if (value is sbyte)
            {
                return GetBytes((sbyte)value);
            }
            return null;
        }

        public static byte[] GetBytes(string value)
        {
            // Encoding.Unicode is UTF-16 little-endian, and GetBytes writes no byte-order mark:
            // "ab" gives the 4 bytes 61 00 62 00. Null and "" give null, which ToString(byte[])
            // turns back into "".
            if (!String.IsNullOrEmpty(value))
            {
                return Encoding.Unicode.GetBytes(value);
            }
            return null;
        }
        public static byte[] GetBytes(UIN value)
        {
            return value.GetBytes();
        }

        public static byte[] GetBytes(Guid value)
        {
            // ToByteArray gives 16 bytes, and ToGuid(byte[]) turns them back into the same Guid.
            return value.ToByteArray();
        }

        public static byte[] GetBytes(int value)
        {
            // BitConverter writes 4 bytes in the machine's byte order; 1 gives 01 00 00 00 on a
            // little-endian machine. ToInt32(byte[]) needs exactly that length.
            return BitConverter.GetBytes(value);
        }

        public static byte[] GetBytes(uint value)
        {
            return BitConverter.GetBytes(value);
        }

        public static byte[] GetBytes(short value)
        {
            return BitConverter.GetBytes(value);
        }

        public static byte[] GetBytes(ushort value)
        {
            return BitConverter.GetBytes(value);
        }

        public static byte[] GetBytes(long value)
        {
            return BitConverter.GetBytes(value);
        }

        public static byte[] GetBytes(ulong value)
        {
            return BitConverter.GetBytes(value);
        }

        public static byte[] GetBytes(byte value)
        {
            return new[] { value };
        }

        public static byte[] GetBytes(sbyte value)
        {
            // Buffer.BlockCopy copies the raw bit pattern, so -1 becomes 0xFF, and ToSByte(byte[])
            // casts it back to -1.
            sbyte[] svalue = { value };
            byte[] bvalue = new byte[1];
            Buffer.BlockCopy(svalue, 0, bvalue, 0, 1);
            return bvalue;
        }

        public static byte[] GetBytes(bool value)
        {
            // One byte: 1 for true, 0 for false.
            return BitConverter.GetBytes(value);
        }

        public static byte[] GetBytes(float value)
        {
            return BitConverter.GetBytes(value);
        }

        public static byte[] GetBytes(double value)
        {
            return BitConverter.GetBytes(value);
        }

        public static byte[] GetBytes(DateTime value)
        {
            // Only the Ticks are written, so DateTime.Kind is not stored; ToDateTime(byte[]) reads
            // the 8 bytes back.
            return BitConverter.GetBytes(value.Ticks);
        }
        #endregion

        #region ToString

        public static string ToString(string value)
        {
            return value;
        }

        public static string ToString(UIN value)
        {
            return value.ToString();
        }

        public static string ToString(Guid value)
        {
            return value.ToString();
        }

        /// <summary>
        /// Convert.ToString formats with the current culture; this matters most for the float,
        /// double and DateTime overloads below.
        /// </summary>
        public static string ToString(int value)
        {
            return Convert.ToString(value);
        }

        public static string ToString(uint value)
        {
            return Convert.ToString(value);
        }

        public static string ToString(short value)
        {
            return Convert.ToString(value);
        }
        public static string ToString(ushort value)
        {
            return Convert.ToString(value);
        }
        public static string ToString(long value)
        {
            return Convert.ToString(value);
        }

        public static string ToString(ulong value)
        {
            return Convert.ToString(value);
        }

        public static string ToString(byte value)
        {
            return Convert.ToString(value);
        }

        public static string ToString(sbyte value)
        {
            return Convert.ToString(value);
        }

        public static string ToString(bool value)
        {
            // Gives "True" or "False", which ToBool(string) reads back because it lower-cases
            // before comparing.
            return Convert.ToString(value);
        }

        /// <summary>
        /// The caller chooses the words: ToString(true, "yes", "no") gives "yes". ObjectToString
        /// passes its own pair here.
        /// </summary>
        public static string ToString(bool value, string trueValue, string falseValue)
        {
            if (value)
                return trueValue;
            return falseValue;
        }

        public static string ToString(float value)
        {
            // Under a culture with a comma decimal separator, 1.5 becomes "1,5"; ToFloat(string)
            // turns the comma back into a point before parsing.
            return Convert.ToString(value);
        }

        public static string ToString(double value)
        {
            return Convert.ToString(value);
        }

        public static string ToString(DateTime value)
        {
            // The text follows the current culture's date pattern, and ToDateTime(string) parses
            // with the current culture as well.
            return Convert.ToString(value);
        }

        #endregion

        #region ToObject

        /// <summary>
        /// Reverses GetBytes for a type known at compile time. null data gives the empty value from
        /// ToDefault&lt;T&gt;. Each To* reader below returns 0 or its empty value on a wrong length
        /// instead of throwing, so ToObject&lt;int&gt; of a 3-byte array gives 0. A T not listed
        /// also falls back to ToDefault&lt;T&gt;.
        /// </summary>
        public static T ToObject<T>(byte[] data)
        {
            if (data == null)
            {
                return ToDefault<T>();
            }
            if (typeof(T) == typeof(int))
            {
                return (T)(object)ToInt32(data);
            }
            if (typeof(T) == typeof(short))
            {
                return (T)(object)ToInt16(data);
            }
            if (typeof(T) == typeof(long))
            {
                return (T)(object)ToInt64(data);
            }
            if (typeof(T) == typeof(byte))
            {
                return (T)(object)ToByte(data);
            }
            if (typeof(T) == typeof(bool))
            {
                return (T)(object)ToBool(data);
            }
            if (typeof(T) == typeof(float))
            {
                return (T)(object)ToFloat(data);
            }
            if (typeof(T) == typeof(double))
            {
                return (T)(object)ToDouble(data);
            }
            if (typeof(T) == typeof(byte[]))
            {
                // The array itself is returned, not a copy.
                return (T)(object)data;
            }
            if (typeof(T) == typeof(string))
            {
                return (T)(object)ToString(data);
            }
            if (typeof(T) == typeof(DateTime))
            {
                return (T)(object)ToDateTime(data);
            }
            if (typeof(T) == typeof(uint))
            {
                return (T)(object)ToUInt32(data);
            }
            if (typeof(T) == typeof(ushort))
            {
                return (T)(object)ToUInt16(data);
            }
            if (typeof(T) == typeof(ulong))
            {
                return (T)(object)ToUInt64(data);
            }
            if (typeof(T) == typeof(sbyte))
            {
                return (T)(object)ToSByte(data);
            }
            if (typeof(T) == typeof(UIN))
            {
                return (T)(object)ToUIN(data);
            }
            if (typeof(T) == typeof(Guid))
            {
                return (T)(object)ToGuid(data);
            }
            return ToDefault<T>();
        }

        /// <summary>
        /// Gives an empty value per supported type rather than plain default(T): string becomes ""
        /// and byte[] a new empty array, not null, and UIN gives UIN.EmptyUin. Other types get
        /// default(T), which is null for reference types.
        /// </summary>
        public static T ToDefault<T>()
        {
            if (typeof(T) == typeof(int))
            {
                return (T)(object)(int)0;
            }
            if (typeof(T) == typeof(short))
            {
                return (T)(object)(short)0;
            }
            if (typeof(T) == typeof(long))
            {
                return (T)(object)(long)0;
            }
            if (typeof(T) == typeof(byte))
            {
                return (T)(object)(byte)0;
            }
            if (typeof(T) == typeof(bool))
            {
                return (T)(object)false;
            }
            if (typeof(T) == typeof(float))
            {
                return (T)(object)(float)0;
            }
            if (typeof(T) == typeof(double))
            {
                return (T)(object)(double)0;
            }
            if (typeof(T) == typeof(byte[]))
            {
                return (T)(object)new byte[0];
            }
            if (typeof(T) == typeof(string))
            {
                return (T)(object)"";
            }
            if (typeof(T) == typeof(DateTime))
            {
                return (T)(object)DateTime.MinValue;
            }
            if (typeof(T) == typeof(uint))
            {
                return (T)(object)(uint)0;
            }
            if (typeof(T) == typeof(ushort))
            {
                return (T)(object)(ushort)0;
            }
            if (typeof(T) == typeof(ulong))
            {
                return (T)(object)(ulong)0;
            }
            if (typeof(T) == typeof(sbyte))
            {
                return (T)(object)(sbyte)0;
            }
            if (typeof(T) == typeof(UIN))
            {
                return (T)(object)UIN.EmptyUin;
            }
            if (typeof(T) == typeof(Guid))
            {
                return (T)(object)Guid.Empty;
            }
            return default(T);
        }

        /// <summary>
        /// Same table keyed on the runtime type of obj, whose value is ignored: ToDefault(5) gives
        /// a boxed 0. A null or unlisted obj gives null.
        /// </summary>
        public static object ToDefault(object obj)
        {
            if (obj is int)
            {
                return 0;
            }
            if (obj is short)
            {
                return (short)0;
            }
            if (obj is long)
            {
                return (long)0;
            }
            if (obj is byte)
            {
                return (byte)0;
            }
            if (obj is bool)
            {
                return false;
            }
            if (obj is float)
            {
                return (float)0;
            }
            if (obj is double)
            {
                return (double)0;
            }
            if (obj is byte[])
            {
                return new byte[0];
            }
            if (obj is string)
            {
                return "";
            }
            if (obj is DateTime)
            {
                return DateTime.MinValue;
            }
            if (obj is uint)
            {
                return (uint)0;
            }
            if (obj is ushort)
            {
                return (ushort)0;
            }
            if (obj is ulong)
            {
                return (ulong)0;
            }
            if (obj is sbyte)
            {
                return (sbyte)0;
            }
            if (obj is UIN)
            {
                return UIN.EmptyUin;
            }
            if (obj is Guid)
            {
                return Guid.Empty;
            }
            return null;
        }
        /// <summary>
        /// Converts a byte array to the text form of its typed value
        /// </summary>
        /// <param name="data">Data.</param>
        /// <param name="typeName">Type name.</param>
        public static string ToString(byte[] data, string typeName)
        {
            if (data != null)
            {
                try
                {
                    // typeName is matched exactly and case-sensitively. Names not listed here,
                    // such as "uint", "sbyte" or "Guid", return typeName itself, and so does any
                    // exception thrown by a conversion. Null data gives "".
                    if (typeName == "string")
                    {
                        return Encoding.Unicode.GetString(data, 0, data.Length);
                    }
                    else if (typeName == "int")
                    {
                        // A wrong-length array gives the reader's zero value, so "int" with 3
                        // bytes gives "0".
                        return ToInt32(data).ToString();
                    }
                    else if (typeName == "bool")
                    {
                        return ToBool(data).ToString();
                    }
                    else if (typeName == "UIN")
                    {
                        return ToUIN(data).ToString();
                    }
                    else if (typeName == "byte")
                    {
                        return ToByte(data).ToString();
                    }
                    else if (typeName == "short")
                    {
                        return ToInt16(data).ToString();
                    }
                    else if (typeName == "long")
                    {
                        return ToInt64(data).ToString();
                    }
                    else if (typeName == "float")
                    {
                        return ToFloat(data).ToString();
                    }
                    else if (typeName == "double")
                    {
                        return ToDouble(data).ToString();
                    }
                    else if (typeName == "DateTime")
                    {
                        return ToDateTime(data).ToString();
                    }
                    else if (typeName == "byte[]")
                    {
                        // Uppercase hex, two digits per byte: {0x0A, 0xFF} gives "0AFF".
                        return byteArrayToString(data);
                    }
                    return typeName;
                }
                catch (Exception)
                {
                    return typeName;
                }
            }
            return "";
        }

        public static string ToString(byte[] data)
        {
            if (data == null)
            {
                return "";
            }
            // Decodes UTF-16 little-endian, the reverse of GetBytes(string); an empty array gives
            // "".
            return Encoding.Unicode.GetString(data, 0, data.Length);
        }

        public static bool ToBool(byte[] data)
        {
            if (data != null && data.Length == 1)
            {
                // BitConverter.ToBoolean treats any nonzero byte as true, so {2} gives true.
                return BitConverter.ToBoolean(data, 0);
            }
            return false;
        }

        public static int ToInt32(byte[] data)
        {
            // The length must match exactly, so an 8-byte array gives 0 rather than its first four
            // bytes. ToUIN and ToGuid, by contrast, read a prefix of longer input.
            if (data == null || data.Length != 4)
            {
                return 0;
            }
            return BitConverter.ToInt32(data, 0);
        }

        public static uint ToUInt32(byte[] data)
        {
            if (data == null || data.Length != 4)
            {
                return 0;
            }
            return BitConverter.ToUInt32(data, 0);
        }

        public static long ToInt64(byte[] data)
        {
            if (data == null || data.Length != 8)
            {
                return 0;
            }
            return BitConverter.ToInt64(data, 0);
        }

        public static ulong ToUInt64(byte[] data)
        {
            if (data == null || data.Length != 8)
            {
                return 0;
            }
            return BitConverter.ToUInt64(data, 0);
        }
        public static short ToInt16(byte[] data)
        {
            if (data == null || data.Length != 2)
            {
                return 0;
            }
            return BitConverter.ToInt16(data, 0);
        }

        public static ushort ToUInt16(byte[] data)
        {
            if (data == null || data.Length != 2)
            {
                return 0;
            }
            return BitConverter.ToUInt16(data, 0);
        }

        public static byte ToByte(byte[] data)
        {
            if (data == null || data.Length != 1)
            {
                return 0;
            }
            return data[0];
        }

        public static sbyte ToSByte(byte[] data)
        {
            if (data == null || data.Length != 1)
            {
                return 0;
            }
            // The cast reinterprets the bit pattern in the default unchecked context, so 0xFF
            // gives -1.
            return (sbyte)data[0];
        }

        public static float ToFloat(byte[] data)
        {
            if (data == null || data.Length != 4)
            {
                return 0;
            }
            return BitConverter.ToSingle(data, 0);
        }

        public static double ToDouble(byte[] data)
        {
            if (data == null || data.Length != 8)
            {
                return 0;
            }
            return BitConverter.ToDouble(data, 0);
        }

        public static DateTime ToDateTime(byte[] data)
        {
            if (data == null || data.Length != 8)
            {
                return DateTime.MinValue;
            }
            // Ticks from GetBytes(DateTime) leave the two top bits clear, which FromBinary reads
            // as DateTimeKind.Unspecified. The ticks come back unchanged, but a Local or Utc kind
            // is not restored.
            return DateTime.FromBinary(BitConverter.ToInt64(data, 0));
        }

        public static UIN ToUIN(byte[] data)
        {
            if ((data != null) && (data.Length >= 8))
            {
                // Copies the first 8 bytes into a new array, so any bytes after them are ignored.
                Byte[] uinarr = new byte[8];
                Buffer.BlockCopy(data, 0, uinarr, 0, 8);
                return new UIN(uinarr);
            }
            return UIN.EmptyUin;
        }

        public static UIN ToUIN(byte[] data, int pos)
        {
            // Reads the 8 bytes starting at pos. With a 20-byte array, pos 12 reads bytes 12 to
            // 19, while pos 13 leaves 7 bytes and gives EmptyUin. pos must not be negative, since
            // Buffer.BlockCopy throws on a negative offset.
            if ((data != null) && ((data.Length - pos) >= 8))
            {
                Byte[] uinarr = new byte[8];
                Buffer.BlockCopy(data, pos, uinarr, 0, 8);
                return new UIN(uinarr);
            }
            return UIN.EmptyUin;

        }

        /// <summary>
        /// Reads the first 16 bytes as a Guid. Under 16 bytes gives Guid.Empty.
        /// </summary>
        public static Guid ToGuid(byte[] data)
        {
            if ((data != null) && (data.Length >= 16))
            {
                Byte[] guidarr = new byte[16];
                Buffer.BlockCopy(data, 0, guidarr, 0, 16);
                return new Guid(guidarr);
            }
            return Guid.Empty;
        }

        public static Guid ToGuid(byte[] data, int pos)
        {
            // Same rule as ToUIN(byte[], int) with 16 bytes: a 20-byte array allows pos up to 4.
            if ((data != null) && (data.Length - pos >= 16))
            {
                Byte[] guidarr = new byte[16];
                Buffer.BlockCopy(data, pos, guidarr, 0, 16);
                return new Guid(guidarr);
            }
            return Guid.Empty;

        }

        /// <summary>
        /// Two uppercase hex digits per byte, with capacity reserved for exactly that many
        /// characters; null or empty input gives "".
        /// </summary>
        private static string byteArrayToString(byte[] data)
        {
            if ((data != null) && (data.Length > 0))
            {
                StringBuilder sb = new StringBuilder(data.Length * 2);
                foreach (byte b in data)
                {
                    sb.Append(b.ToString("X2"));
                }
                return sb.ToString();
            }
            return "";
        }

        /// <summary>
        /// Gives the text form of a boxed value by its runtime type, using the culture-dependent
        /// ToString overloads above; only bool uses trueValue and falseValue. null and unlisted
        /// types, byte[] included, give "".
        /// </summary>
        public static string ObjectToString(object data, string trueValue, string falseValue)
        {
            if (data != null)
            {
                if (data is int)
                {
                    return ToString((int)data);
                }
                if (data is short)
                {
                    return ToString((short)data);
                }
                if (data is long)
                {
                    return ToString((long)data);
                }
                if (data is byte)
                {
                    return ToString((byte)data);
                }
                if (data is bool)
                {
                    return ToString((bool)data, trueValue, falseValue);
                }
                if (data is float)
                {
                    return ToString((float)data);
                }
                if (data is double)
                {
                    return ToString((double)data);
                }
                if (data is string)
                {
                    return (string)data;
                }
                if (data is DateTime)
                {
                    return ToString((DateTime)data);
                }
                if (data is uint)
                {
                    return ToString((uint)data);
                }
                if (data is ushort)
                {
                    return ToString((ushort)data);
                }
                if (data is ulong)
                {
                    return ToString((ulong)data);
                }
                if (data is sbyte)
                {
                    return ToString((sbyte)data);
                }
                if (data is UIN)
                {
                    return ToString((UIN)data);
                }
                if (data is Guid)
                {
                    return ToString((Guid)data);
                }
                return "";
            }
            return "";
        }

        public static T StringToObject<T>(string data)
        {
            if (data == null || data == "")
                return ToDefault<T>();
            if (typeof(T) == typeof(int))
            {
                return (T)(object)ToInt32(data);
            }
            if (typeof(T) == typeof(short))
            {
                return (T)(object)ToInt16(data);
            }
            if (typeof(T) == typeof(long))
            {
                return (T)(object)ToInt64(data);
            }
            if (typeof(T) == typeof(byte))
            {
                return (T)(object)ToByte(data);
            }
            if (typeof(T) == typeof(bool))
            {
                return (T)(object)ToBool(data);
            }
            if (typeof(T) == typeof(float))
            {
                return (T)(object)ToFloat(data);
            }
            if (typeof(T) == typeof(double))
            {
                return (T)(object)ToDouble(data);
            }
            if (typeof(T) == typeof(string))
            {
                return (T)(object)data;
            }
            if (typeof(T) == typeof(DateTime))
            {
                return (T)(object)ToDateTime(data);
            }
            if (typeof(T) == typeof(uint))
            {
                return (T)(object)ToUInt32(data);
            }
            if (typeof(T) == typeof(ushort))
            {
                return (T)(object)ToUInt16(data);
            }
            if (typeof(T) == typeof(ulong))
            {
                return (T)(object)ToUInt64(data);
            }
            if (typeof(T) == typeof(sbyte))
            {
                return (T)(object)ToSByte(data);
            }
            if (typeof(T) == typeof(UIN))
            {
                return (T)(object)ToUIN(data);
            }
            if (typeof(T) == typeof(Guid))
            {
                return (T)(object)ToGuid(data);
            }
            return ToDefault<T>();
        }

        /// <summary>
        /// Only obj's runtime type picks the reader; its value is ignored. StringToObject("12", 0)
        /// gives a boxed 12, and a null obj gives null.
        /// </summary>
        public static object StringToObject(string data, object obj)
        {
            if (data == null || data == "")
                return ToDefault(obj);
            if (obj is int)
            {
                return ToInt32(data);
            }
            if (obj is short)
            {
                return ToInt16(data);
            }
            if (obj is long)
            {
                return ToInt64(data);
            }
            if (obj is byte)
            {
                return ToByte(data);
            }
            if (obj is bool)
            {
                return ToBool(data);
            }
            if (obj is float)
            {
                return ToFloat(data);
            }
            if (obj is double)
            {
                return ToDouble(data);
            }
            if (obj is string)
            {
                return data;
            }
            if (obj is DateTime)
            {
                return ToDateTime(data);
            }
            if (obj is uint)
            {
                return ToUInt32(data);
            }
            if (obj is ushort)
            {
                return ToUInt16(data);
            }
            if (obj is ulong)
            {
                return ToUInt64(data);
            }
            if (obj is sbyte)
            {
                return ToSByte(data);
            }
            if (obj is UIN)
            {
                return ToUIN(data);
            }
            if (obj is Guid)
            {
                return ToGuid(data);
            }
            return ToDefault(obj);
        }

        public static object StringToObject(string data, Type obj)
        {
            // The zero instance that Activator makes for a value type only serves to pick
            // ToDefault's branch. Reference types pass null, so for typeof(string) empty text
            // gives null, where StringToObject<string> gives "".
            if (data == null || data == "")
                return ToDefault(obj.IsValueType ? Activator.CreateInstance(obj) : null);
            if (obj == typeof(int))
            {
                return ToInt32(data);
            }
            if (obj == typeof(short))
            {
                return ToInt16(data);
            }
            if (obj == typeof(long))
            {
                return ToInt64(data);
            }
            if (obj == typeof(byte))
            {
                return ToByte(data);
            }
            if (obj == typeof(bool))
            {
                return ToBool(data);
            }
            if (obj == typeof(float))
            {
                return ToFloat(data);
            }
            if (obj == typeof(double))
            {
                return ToDouble(data);
            }
            if (obj == typeof(string))
            {
                return data;
            }
            if (obj == typeof(DateTime))
            {
                return ToDateTime(data);
            }
            if (obj == typeof(uint))
            {
                return ToUInt32(data);
            }
            if (obj == typeof(ushort))
            {
                return ToUInt16(data);
            }
            if (obj == typeof(ulong))
            {
                return ToUInt64(data);
            }
            if (obj == typeof(sbyte))
            {
                return ToSByte(data);
            }
            if (obj == typeof(UIN))
            {
                return ToUIN(data);
            }
            if (obj == typeof(Guid))
            {
                return ToGuid(data);
            }
            // The Type object itself matches no branch of ToDefault, so an unlisted type yields
            // null.
            return ToDefault((object)obj);
        }

        public static bool ToBool(string data)
        {
            if (data != null)
            {
                if (data.Length > 0)
                {
                    // Accepts "true" in any letter case, or "1"; "yes", "0" or " true" with a
                    // leading space give false.
                    if (data.ToLower() == "true" || data == "1")
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool ToBool(string data, string trueData)
        {
            if (data != null)
            {
                if (data.Length > 0)
                {
                    // Exact, case-sensitive match; "" gives false even when trueData is "".
                    if (data == trueData)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static int ToInt32(string data)
        {
            if (data != null)
            {
                if (data.Length > 0)
                {
                    int b;
                    // TryParse uses the current culture and sets b to 0 on failure, so "12a" and
                    // the overflowing "3000000000" both give 0. The other integer readers below
                    // work the same way, and "-1" read as uint gives 0.
                    int.TryParse(data, out b);
                    return b;
                }
            }
            return 0;
        }

        public static uint ToUInt32(string data)
        {
            if (data != null)
            {
                if (data.Length > 0)
                {
                    uint b;
                    uint.TryParse(data, out b);
                    return b;
                }
            }
            return 0;
        }

        public static long ToInt64(string data)
        {
            if (data != null)
            {
                if (data.Length > 0)
                {
                    long b;
                    long.TryParse(data, out b);
                    return b;
                }
            }
            return 0;
        }

        public static ulong ToUInt64(string data)
        {
            if (data != null)
            {
                if (data.Length > 0)
                {
                    ulong b;
                    ulong.TryParse(data, out b);
                    return b;
                }
            }
            return 0;
        }

        public static short ToInt16(string data)
        {
            if (data != null)
            {
                if (data.Length > 0)
                {
                    short b;
                    short.TryParse(data, out b);
                    return b;
                }
            }
            return 0;
        }

        public static ushort ToUInt16(string data)
        {
            if (data != null)
            {
                if (data.Length > 0)
                {
                    ushort b;
                    ushort.TryParse(data, out b);
                    return b;
                }
            }
            return 0;
        }

        public static byte ToByte(string data)
        {
            if (data != null)
            {
                if (data.Length > 0)
                {
                    byte b;
                    byte.TryParse(data, out b);
                    return b;
                }
            }
            return 0;
        }

        public static sbyte ToSByte(string data)
        {
            if (data != null)
            {
                if (data.Length > 0)
                {
                    sbyte b;
                    sbyte.TryParse(data, out b);
                    return b;
                }
            }
            return 0;
        }

        public static float ToFloat(string data)
        {
            if (data != null)
            {
                if (data.Length > 0)
                {
                    // The comma is turned into a point before an invariant parse, so "1,5" and
                    // "1.5" both give 1.5. But "1,000.5" becomes "1.000.5" and throws
                    // FormatException, as does any other text Parse rejects.
                    return float.Parse(data.Replace(",", "."), CultureInfo.InvariantCulture);
                }
            }
            return 0;
        }

        public static double ToDouble(string data)
        {
            if (data != null)
            {
                if (data.Length > 0)
                {
                    // Same comma handling and exceptions as ToFloat, with double range.
                    return double.Parse(data.Replace(",", "."), CultureInfo.InvariantCulture);
                }
            }
            return 0;
        }

        public static DateTime ToDateTime(string data)
        {
            if (data != null)
            {
                if (data.Length > 0)
                {
                    DateTime b;
                    // Parsed with the current culture; text it cannot read leaves b at
                    // DateTime.MinValue.
                    DateTime.TryParse(data, out b);
                    return b;
                }
            }
            return DateTime.MinValue;
        }

        public static UIN ToUIN(string data)
        {
            // Strings under four characters give EmptyUin without calling LoadFromString.
            if ((data != null) && (data.Length >= 4))
            {
                return UIN.LoadFromString(data);
            }
            return UIN.EmptyUin;
        }

        /// <summary>
        /// Needs at least 16 characters. The Guid(string) constructor throws FormatException on
        /// text that is not a valid Guid.
        /// </summary>
        public static Guid ToGuid(string data)
        {
            if ((data != null) && (data.Length >= 16))
            {
                return new Guid(data);
            }
            return Guid.Empty;
        }

        #endregion
    }
}
