/*
 * Reflection helpers for the message tests. They find every value type in the library assembly
 * that implements IGCommand, and fill each public field with a value unlike its default and unlike
 * the other fields. They decode bytes through the type's static Decode(byte[]) and compare two
 * commands field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace GServer.Tests
{
    /// <summary>
    /// The library's 27 Com* structs, filled with values that differ from their defaults.
    /// </summary>
    static class Sample
    {
        /// <summary>
        /// Sorting by name gives the theory cases a fixed order between runs.
        /// </summary>
        public static readonly Type[] Commands = typeof(IGCommand).Assembly.GetTypes()
            .Where(t => t.IsValueType && typeof(IGCommand).IsAssignableFrom(t)).OrderBy(t => t.Name).ToArray();

        public static IEnumerable<object[]> CommandTypes()
        {
            return Commands.Select(t => new object[] { t });
        }

        static FieldInfo[] fields(Type type)
        {
            return type.GetFields(BindingFlags.Public | BindingFlags.Instance);
        }

        public static IGCommand Fill(Type type)
        {
            // The struct is boxed in com, so SetValue writes into the same copy that is returned;
            // writes to an unboxed struct would be lost.
            object com = Activator.CreateInstance(type);
            int n = 0;
            foreach (FieldInfo f in fields(type))
            {
                // n counts fields from 1, so values differ per field: the first int field gets
                // 1001, the first UIN ends in 1. Every string holds a quote and a backslash to
                // test escaping in the text forms.
                n++;
                if (f.FieldType == typeof(string)) f.SetValue(com, "value " + n + " of \"" + f.Name + "\" in C:\\dir");
                else if (f.FieldType == typeof(int)) f.SetValue(com, 1000 + n);
                else if (f.FieldType == typeof(bool)) f.SetValue(com, true);
                else if (f.FieldType == typeof(UIN)) f.SetValue(com, (UIN)(0x1A2B3C4D5E6F0000L + n));
                else if (f.FieldType == typeof(byte[])) f.SetValue(com, new byte[] { 65, 66, (byte)(66 + n) });
                else throw new InvalidOperationException(f.FieldType.Name);
            }
            ((IGCommand)com).CommandToID = (UIN)0x7766AA5544BB33L;
            return (IGCommand)com;
        }

        public static IGCommand Decode(Type type, byte[] data)
        {
            // Decode is found as a static method taking byte[] and invoked with a null target.
            return (IGCommand)type.GetMethod("Decode", new[] { typeof(byte[]) }).Invoke(null, new object[] { data });
        }

        /// <summary>
        /// Every public field agrees; byte[] fields and CommandToID only where asked.
        /// </summary>
        public static void SameFields(IGCommand expected, IGCommand actual, bool bytes, bool commandToID)
        {
            Assert.Equal(expected.GetType(), actual.GetType());
            if (commandToID)
                Assert.Equal(expected.CommandToID, actual.CommandToID);
            foreach (FieldInfo f in fields(expected.GetType()))
            {
                if (f.FieldType == typeof(byte[]) && !bytes) continue;
                // Equals compares arrays by reference, so byte[] fields fall back to SequenceEqual
                // on their contents.
                Assert.True(Equals(f.GetValue(expected), f.GetValue(actual)) || (f.FieldType == typeof(byte[]) &&
                    ((byte[])f.GetValue(expected)).SequenceEqual((byte[])f.GetValue(actual))),
                    expected.CommandName + "." + f.Name + ": " + f.GetValue(expected) + " came back as " + f.GetValue(actual));
            }
        }
    }
}
