/*
 * Maps between type names, numeric type ids and .NET Types, and the int fields name the same ids
 * that key the Types dictionary. GetTypeID knows only eleven names. Any other text, including
 * names for sbyte, ushort, ulong, uint or Guid, returns 0. Since 0 has no entry in Types, passing
 * it to GetType yields null.
 */
using System;
using System.Collections.Generic;

namespace GServer
{
    public static class GObjectType
    {
        public static int GetTypeID(string s)
        {
            switch(s)
            {
                case "int": return 2;
                case "string": return 1;
                case "UIN": return 13;
                case "byte": return 3;
                case "short": return 7;
                case "long": return 9;
                case "float": return 11;
                case "double": return 12;
                case "bool": return 5;
                case "DateTime": return 15;
                case "byte[]": return 6;
                default: return 0;
            }
        }

        /// <summary>
        /// Keys 1 to 16. The dictionary is public and mutable, so entries added here are found by
        /// GetType, while GetTypeID and the int fields do not change with it.
        /// </summary>
        public static Dictionary<int, Type> Types = new Dictionary<int, Type>() {
            { 1, typeof(string)},
            { 2, typeof(int)},
            { 3, typeof(byte) },
            { 4, typeof(sbyte) },
            { 5, typeof(bool) },
            { 6, typeof(byte[]) },
            { 7, typeof(short) },
            { 8, typeof(ushort) },
            { 9, typeof(long) },
            { 10, typeof(ulong) },
            { 11, typeof(float) },
            { 12, typeof(double) },
            { 13, typeof(UIN) },
            { 14, typeof(Guid) },
            { 15, typeof(DateTime) },
            { 16, typeof(UInt32) }
        };

        /// <summary>
        /// These are plain static fields, not constants, so they can be reassigned and cannot serve
        /// as switch case labels.
        /// </summary>
        public static int TypeString = 1;
        public static int TypeInt = 2;
        public static int TypeByte = 3;
        public static int TypeSByte = 4;
        public static int TypeBoolean = 5;
        public static int TypeBytes = 6;
        public static int TypeShort = 7;
        public static int TypeUShort = 8;
        public static int TypeLong = 9;
        public static int TypeULong = 10;
        public static int TypeFloat = 11;
        public static int TypeDouble = 12;
        public static int TypeUIN = 13;
        public static int TypeGuid = 14;
        public static int TypeDateTime = 15;
        public static int TypeUInt = 16;

        public static Type GetType(int id)
        {
            if (!Types.ContainsKey(id))
                return null;

            return Types[id];
        }
    }
}
