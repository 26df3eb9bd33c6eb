/*
 * Provides two copy-on-write collections and a chunked UTF-8 string builder. GTDictionary and
 * GTList each keep one inner collection that readers use without locking. Every change copies it
 * under writeLocker, edits the copy and swaps the reference, so a reader or enumerator keeps a
 * consistent snapshot. GStringBuilder appends UTF-8 bytes into fixed-size chunks taken from
 * GBufferManager and joins them in GetString. The serializers in GJson and GStringStore read that
 * result inside a using block, before Dispose passes the chunks back.
 */
using System;
using System.Collections.Generic;

namespace GServer
{
	public class GTDictionary<TKey, TValue>: IEnumerable<KeyValuePair<TKey, TValue>>
	{
		object writeLocker = new object();
		Dictionary<TKey, TValue> globalList = new Dictionary<TKey, TValue>();
		public int Count { get { return globalList.Count; } }

		public System.Collections.ICollection Keys { get { return globalList.Keys; } }
		public TValue this[TKey key]
		{
			// Reads the field once into a local so the key test and the lookup see the same copy;
			// a missing key gives default(TValue), for example null or 0, instead of throwing.
			get { Dictionary<TKey, TValue> list = globalList; return list == null || !list.ContainsKey(key) ? default(TValue) : list[key]; }
			set { write(key, value); }
		}

		void write(TKey key, TValue value)
		{
			lock (writeLocker)
			{
				Dictionary<TKey, TValue> newList = new Dictionary<TKey, TValue>(globalList);
				newList[key] = value;
				System.Threading.Interlocked.Exchange<Dictionary<TKey, TValue>>(ref globalList, newList);
			}
		}
		/// <summary>
		/// Unlike Dictionary.Add, an existing key is overwritten rather than rejected, since both
		/// go through write.
		/// </summary>
		public void Add(TKey key, TValue value) { write(key, value); }
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return globalList.GetEnumerator(); }
		IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() { return globalList.GetEnumerator(); }
		/// <summary>
		/// Clear and Remove swap the reference under writeLocker, as write does, so no concurrent
		/// change is lost.
		/// </summary>
		public void Clear() { lock (writeLocker) System.Threading.Interlocked.Exchange<Dictionary<TKey, TValue>>(ref globalList, new Dictionary<TKey, TValue>()); }
		public bool ContainsKey(TKey key) { return globalList.ContainsKey(key); }
		public bool ContainsValue(TValue value) { return globalList.ContainsValue(value); }
		public bool Remove(TKey key)
		{
			lock (writeLocker)
			if (globalList.ContainsKey(key))
			{
				Dictionary<TKey, TValue> newList = new Dictionary<TKey, TValue>(globalList);
				newList.Remove(key);
				System.Threading.Interlocked.Exchange<Dictionary<TKey, TValue>>(ref globalList, newList);
				return true;
			}
			else
				return false;
		}
	}

	/// <summary>
	/// Uses the same copy-on-write scheme as GTDictionary; the lock also keeps each index check and
	/// its swap together.
	/// </summary>
	public class GTList<TValue>: IEnumerable<TValue>
	{
		object writeLocker = new object();
		List<TValue> globalList = new List<TValue>();
		public int Count { get { return globalList.Count; } }

		public TValue this[int i]
		{
			get { List<TValue> list = globalList; return list == null || list.Count <= i ? default(TValue) : list[i]; }
			set { write(i, value); }
		}

		void write(int index, TValue value)
		{
			lock (writeLocker)
			{
				// An index at or past Count is ignored, so the setter never grows the list.
				if (index < globalList.Count)
				{
					List<TValue> newList = new List<TValue>(globalList);
					newList[index] = value;
					System.Threading.Interlocked.Exchange<List<TValue>>(ref globalList, newList);
				}
			}
		}
		public int Add(TValue value)
		{
			lock (writeLocker)
			{
				List<TValue> newList = new List<TValue>(globalList);
				newList.Add(value);
				System.Threading.Interlocked.Exchange<List<TValue>>(ref globalList, newList);
				// Computed from the copy inside the lock, so concurrent adds each get their own
				// index; adding to a list of three returns 3.
				return newList.Count - 1;
			}
		}
		public void Insert(int index, TValue value)
		{
			lock (writeLocker)
			{
				// Only positions before the end are accepted; an insert at index == Count does
				// nothing, and Add appends instead.
				if (index < globalList.Count)
				{
					List<TValue> newList = new List<TValue>(globalList);
					newList.Insert(index, value);
					System.Threading.Interlocked.Exchange<List<TValue>>(ref globalList, newList);
				}
			}
		}
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return globalList.GetEnumerator(); }
		IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator() { return globalList.GetEnumerator(); }
		public void Clear() { lock (writeLocker) System.Threading.Interlocked.Exchange<List<TValue>>(ref globalList, new List<TValue>()); }
		public bool Contains(TValue value) { return globalList.Contains(value); }
		public bool Remove(TValue value)
		{
			lock (writeLocker)
			if (globalList.IndexOf(value) > -1)
			{
				List<TValue> newList = new List<TValue>(globalList);
				newList.Remove(value);
				System.Threading.Interlocked.Exchange<List<TValue>>(ref globalList, newList);
				return true;
			}
			else
				return false;
		}
		/// <summary>
		/// For GTList&lt;int&gt;, a call Remove(5) binds to this index overload, as C# prefers the
		/// parameter not typed by a type parameter.
		/// </summary>
		public bool Remove(int index)
		{
			lock (writeLocker)
			if (index < globalList.Count)
			{
				List<TValue> newList = new List<TValue>(globalList);
				newList.RemoveAt(index);
				System.Threading.Interlocked.Exchange<List<TValue>>(ref globalList, newList);
				return true;
			}
			else
				return false;
		}
	}

	public class GStringBuilder: IDisposable
	{
		/// <summary>
		/// Chunk size in bytes, shared by all builders; the index arithmetic assumes every chunk
		/// has this length.
		/// </summary>
		public static int BufferSize = 4;

		List<byte[]> bufferList = new List<byte[]>();
		/// <summary>
		/// Counts bytes written, not characters, so Length differs from the string length for
		/// non-ASCII text.
		/// </summary>
		int position;
		public string NewString
		{
			set { Add(value); }
		}
		public override string ToString() { return GetString(); }
		public int Length { get { return position; } }

		public GStringBuilder()
		{
			bufferList.Add(GBufferManager.GetBuffer(BufferSize));
			position = 0;
		}

		/// <summary>
		/// Appends to sb1 itself and returns it, so sb += "x" changes the builder in place rather
		/// than making a new one.
		/// </summary>
		public static GStringBuilder operator +(GStringBuilder sb1, string s2)
		{
			sb1.Add(s2);
			return sb1;
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing && bufferList != null)
			{
				foreach (byte[] b in bufferList)
				{
					GBufferManager.SetBuffer(b);
				}
				bufferList = null;
				position = 0;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}

		void addBuffer(byte[] b, int pos)
		{
		// With BufferSize 4 and position 3, adding 5 bytes copies 1 byte into chunk 0; position 4
		// then maps to chunk 1, offset 0, which the while loop creates, and the other 4 bytes go
		// there, leaving position 8.
		fill:
			int bufferIndex = (int)Math.Truncate(position / (double)BufferSize);
			int bufferPos = position - (bufferIndex * BufferSize);
			while (bufferList.Count <= bufferIndex) bufferList.Add(GBufferManager.GetBuffer(BufferSize));
			int freeSpace = BufferSize - bufferPos;
			// If the bytes left do not fit in the current chunk, fill it and go round for the rest,
			// without recursion, so a string of length L takes about L / BufferSize rounds.
			if (freeSpace < b.Length - pos)//need more to be copied
			{
				Buffer.BlockCopy(b, pos, bufferList[bufferIndex], bufferPos, freeSpace);
				position += freeSpace;
				pos += freeSpace;
				goto fill;
			}
			else
			{
				Buffer.BlockCopy(b, pos, bufferList[bufferIndex], bufferPos, b.Length - pos);
				position += b.Length - pos;
			}
		}
		public void Add(string s)
		{
			byte[] sb = System.Text.Encoding.UTF8.GetBytes(s);
			addBuffer(sb, 0);
		}

		public string GetString()
		{
			if (position <= 0)
				return "";
			else
			{
				// With position 10 and BufferSize 4, bufferIndex is 2 and bufferPos 2: two full
				// chunks give 8 bytes, then 2 bytes come from chunk 2.
				int bufferIndex = (int)Math.Truncate(position / (double)BufferSize);
				int bufferPos = position - (bufferIndex * BufferSize);
				byte[] buffer = GBufferManager.GetBuffer(position);
				int pos = 0;
				for (int i = 0; i < bufferIndex; i++)
				{
					Buffer.BlockCopy(bufferList[i], 0, buffer, pos, BufferSize);
					pos += BufferSize;
				}
				if (bufferPos > 0)
					Buffer.BlockCopy(bufferList[bufferIndex], 0, buffer, pos, bufferPos);
				string s = System.Text.Encoding.UTF8.GetString(buffer);
				GBufferManager.SetBuffer(buffer);
				return s;
			}
		}
	}
}
