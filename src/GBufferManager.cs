/*
 * Pools byte arrays by exact length behind one lock: GetBuffer reuses a queued array of the
 * requested size or allocates a new one, SetBuffer queues a returned array under its length, and
 * GetBufferList reports each pooled length with its count.
 */
using System;
using System.Collections.Generic;

namespace GServer
{
    public static class GBufferManager
    {
        static Dictionary<int, Queue<byte[]>> buffList = new Dictionary<int, Queue<byte[]>>();
        static object buffLocker = new object();
        public static byte[] GetBuffer( System.Int32 size )
        {
            lock (buffLocker)
            {
                // Sizes of zero or less skip the pool, and a negative size then makes new
                // byte[size] throw.
                if (size > 0 && buffList.ContainsKey(size) && buffList[size] != null && buffList[size].Count > 0)
                {
                    byte[] buffer = buffList[size].Dequeue();
                    if (buffList[size].Count == 0)
                    {
                        // Emptied queues are removed, so the listing shows only lengths with
                        // arrays on hand.
                        buffList.Remove(size);
                    }
                    return buffer;
                }
            }
            return new byte[size];
        }
        public static void SetBuffer(byte[] data)
        {
            lock (buffLocker)
            {
                if( data !=null && data.Length>0 )
                {
                    if (buffList.ContainsKey(data.Length) && buffList[data.Length] !=null )
                    {
                        buffList[data.Length].Enqueue(data);
                    }
                    else
                    {
                        buffList[data.Length] = new Queue<byte[]>();
                        buffList[data.Length].Enqueue(data);
                    }
                }
            }
        }
        public static List<string> GetBufferList()
        {
            lock (buffLocker)
            {
                List<string> list = new List<string>();
                foreach (KeyValuePair<int, Queue<byte[]>> kv in buffList)
                {
                    // For example, three pooled 1024-byte arrays list as "1024 ( 3 )".
                    list.Add(kv.Key.ToString() + " ( " + kv.Value.Count.ToString() +" )");
                }
                return list;
            }
        }
    }
}
