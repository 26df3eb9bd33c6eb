using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Xunit;

// GCommands is static and shared by every client and test: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GServer.Tests
{
    static class Wait
    {
        /// <summary>
        /// Polls the condition until it holds or the time runs out; returns the last answer.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(10);
            }
            return true;
        }
    }

    /// <summary>
    /// What a handler saw, in order, readable from the test's thread.
    /// </summary>
    class Seen<T>
    {
        readonly List<T> items = new List<T>();
        public void Add(T item) { lock (items) items.Add(item); }
        public List<T> Items { get { lock (items) return new List<T>(items); } }
        public int Count { get { lock (items) return items.Count; } }
    }
}
