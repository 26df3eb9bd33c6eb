/*
 * Serializes values into a growable in-memory byte array, appending each one at the current
 * position, and can write the result to a file on Dispose. Every Write overload first calls resize
 * to make room, then copies the value's bytes at position and advances position, so position is
 * both the count of bytes written and the next write offset. Fixed-width forms use BitConverter in
 * platform byte order, and arrays and strings carry a 4-byte length prefix. WriteOptimized
 * overloads use 7-bit variable-length encoding for 32- and 64-bit numbers and a presence flag for
 * UIN and Guid; for other types they fall back to Write. GetSize predicts the length that the
 * plain Write forms give an object's public fields, and ToArray returns a copy trimmed to the
 * written bytes.
 */
using System;
using System.Text;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;

namespace GServer
{
    public class GBufferWriter : IDisposable
    {
        /// <summary>
        /// Backing store whose length is the capacity, which may exceed the written data; only the
        /// first position bytes are meaningful.
        /// </summary>
        private byte[] buffer;
        /// <summary>
        /// Count of bytes written so far and the offset of the next write; it only grows until
        /// Dispose resets it.
        /// </summary>
        private int position;
        /// <summary>
        /// Empty means no file is written on Dispose.
        /// </summary>
        private string fileName = "";
        /// <summary>
        /// Minimum growth step that resize uses when a write needs fewer bytes than this.
        /// </summary>
        private const int BUFFER_BLOCK_SIZE = 1024;

        /// <summary>
        /// Sums GetTypeSize over the public fields returned by GetFields. Example: an object with a
        /// public Int32 field and a string field holding "abc" gives 4 + (4 + 3 * 2) = 14. Fields
        /// of types not listed in GetTypeSize count as 0.
        /// </summary>
        public static int GetSize(Object obj)
        {
            int size = 0;
            FieldInfo[] fi = obj.GetType().GetFields();
            foreach (FieldInfo info in fi)
            {
                size += GetTypeSize(info, obj);
            }
            return size;
        }

        /// <summary>
        /// Mirrors the plain Write layouts: fixed sizes for primitives, 8 bytes for DateTime ticks
        /// and for UIN, and 16 for Guid. Strings take a 4-byte prefix plus two bytes per char, byte
        /// arrays the prefix plus their length, and Int32 arrays the prefix plus four bytes per
        /// element. Null and empty strings or arrays cost only the 4-byte prefix.
        /// </summary>
        private static int GetTypeSize(FieldInfo info, Object obj)
        {
            if (info.FieldType == typeof(Int32) || info.FieldType == typeof(UInt32) || info.FieldType == typeof(float)) return 4;
            if (info.FieldType == typeof(Int64) || info.FieldType == typeof(UInt64) || info.FieldType == typeof(DateTime) || info.FieldType == typeof(double) || info.FieldType == typeof(UIN)) return 8;
            if (info.FieldType == typeof(Int16) || info.FieldType == typeof(UInt16)) return 2;
            if (info.FieldType == typeof(byte) || info.FieldType == typeof(sbyte) || info.FieldType == typeof(bool)) return 1;
            if (info.FieldType == typeof(Guid)) return 16;
            if (info.FieldType == typeof(string))
            {
                if (info.GetValue(obj) == null || String.IsNullOrEmpty(info.GetValue(obj).ToString()))
                    return 4;
                else
                    return 4 + info.GetValue(obj).ToString().Length * 2;
            }
            if (info.FieldType == typeof(byte[]))
            {
                if (info.GetValue(obj) == null || ((byte[])info.GetValue(obj)).Length == 0)
                    return 4;
                else
                    return 4 + ((byte[])info.GetValue(obj)).Length;
            }
            if (info.FieldType == typeof(Int32[]))
            {
                if (info.GetValue(obj) == null || ((Int32[])info.GetValue(obj)).Length == 0)
                    return 4;
                else
                    return 4 + ((Int32[])info.GetValue(obj)).Length * 4;
            }
            return 0;
        }
        /// <summary>
        /// When disposing with a file name and at least one written byte, writes exactly the first
        /// position bytes to the file, replacing any existing file. It then drops the buffer, so a
        /// later write would fail in resize on the null buffer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (fileName != "" && buffer != null && position > 0)
                {
                    using (FileStream fs = new FileStream(fileName, FileMode.Create))
                    {
                        fs.Write(buffer, 0, position);
                    }
                }
                buffer = null;
                position = 0;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Preallocates size bytes, so writes up to that total cause no reallocation.
        /// </summary>
        public GBufferWriter(int size)
        {
            buffer = new byte[size];
        }
        /// <summary>
        /// Starts empty; the first write grows the buffer to at least BUFFER_BLOCK_SIZE bytes.
        /// </summary>
        public GBufferWriter()
        {
            buffer = new byte[0];
        }
        public GBufferWriter(string toFileName)
        {
            fileName = toFileName;
            buffer = new byte[0];
        }
        /// <summary>
        /// Grows capacity only, never shrinks, and only when fewer than size bytes remain after
        /// position. The new array holds position plus the larger of size and BUFFER_BLOCK_SIZE,
        /// and only the written prefix is copied. Example: at position 1000 in a 1024-byte buffer,
        /// needing 100 bytes gives a 2024-byte buffer, and needing 5000 gives 6000.
        /// </summary>
        private void resize(int size)
        {
            if (buffer.Length - position < size)
            {
                byte[] tmp = size < BUFFER_BLOCK_SIZE ? new byte[position + BUFFER_BLOCK_SIZE] : new byte[position + size];
                Buffer.BlockCopy(buffer, 0, tmp, 0, position);
                buffer = tmp;
            }
        }
        /// <summary>
        /// Writes a code byte followed by the fewest low-order bytes of the absolute value, and
        /// returns all four bytes of that absolute value. The code is the count of significant
        /// bytes (1 to 4), plus 0x0A for negatives. Example on little-endian platforms: -300 has
        /// absolute value 0x012C, so it writes 0x0C, 0x2C, 0x01. For zero it returns a one-byte
        /// zero array and writes nothing.
        /// </summary>
        internal byte[] writeOptimizedBytes(Int32 n)
        {
            if (n == 0) return new byte[1];

            int buf = n;
            byte code = 0;
            if (n < 0)
            {
                code = 0x0A;
                buf = Math.Abs(n);
            }

            byte[] bytes = BitConverter.GetBytes(buf);
            if (bytes[3] == 0 && bytes[2] == 0 && bytes[1] == 0)
            {
                code++;
                Write(code);
                Write(bytes[0]);
            }
            else if (bytes[3] == 0 && bytes[2] == 0)
            {
                code += 2;
                Write(code);
                Write(bytes[0]);
                Write(bytes[1]);
            }
            else if (bytes[3] == 0)
            {
                code += 3;
                Write(code);
                Write(bytes[0]);
                Write(bytes[1]);
                Write(bytes[2]);
            }
            else
            {
                code += 4;
                Write(code);
                Write(bytes[0]);
                Write(bytes[1]);
                Write(bytes[2]);
                Write(bytes[3]);
            }
            return bytes;
        }
        /// <summary>
        /// Emits seven bits per byte, least significant group first, and sets the high bit on every
        /// byte except the last. Negative values are reinterpreted as unsigned, so they always take
        /// five bytes. Example: 300 becomes 0xAC, 0x02.
        /// </summary>
        protected void Write7BitEncodedInt32(Int32 value)
        {
            uint rest = (uint)value;
            while (rest >= 0x80)
            {
                Write((byte)(rest | 0x80));
                rest = rest >> 7;
            }
            Write((byte)rest);
        }
        /// <summary>
        /// Same encoding for unsigned input: values below 128 take one byte, and the full range
        /// needs at most five.
        /// </summary>
        protected void Write7BitEncodedUInt32(UInt32 value)
        {
            uint rest = value;
            while (rest >= 0x80)
            {
                Write((byte)(rest | 0x80));
                rest = rest >> 7;
            }
            Write((byte)rest);
        }
        /// <summary>
        /// 64-bit form of the same encoding, using up to ten bytes; any negative value takes all
        /// ten because its top bit is set.
        /// </summary>
        protected void Write7BitEncodedInt64(Int64 value)
        {
            ulong rest = (ulong)value;
            while (rest >= 0x80)
            {
                Write((byte)(rest | 0x80));
                rest = rest >> 7;
            }
            Write((byte)rest);
        }
        /// <summary>
        /// Unsigned 64-bit form: 127 takes one byte, and values from 2^63 up take ten.
        /// </summary>
        protected void Write7BitEncodedUInt64(UInt64 value)
        {
            ulong rest = value;
            while (rest >= 0x80)
            {
                Write((byte)(rest | 0x80));
                rest = rest >> 7;
            }
            Write((byte)rest);
        }
        /// <summary>
        /// Varint-encodes the raw IEEE 754 bit pattern, not the numeric value, so the size depends
        /// on the exponent bits. 0.0f takes one byte, while 1.0f (0x3F800000) takes five.
        /// </summary>
        protected void Write7BitEncodedFloat(float value)
        {
            uint rest = BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
            while (rest >= 0x80)
            {
                Write((byte)(rest | 0x80));
                rest = rest >> 7;
            }
            Write((byte)rest);
        }
        /// <summary>
        /// Varint-encodes the 64-bit IEEE 754 pattern: 0.0 takes one byte, and any negative double
        /// has the sign bit set and takes ten.
        /// </summary>
        protected void Write7BitEncodedDouble(double value)
        {
            UInt64 rest = (UInt64)BitConverter.DoubleToInt64Bits(value);
            while (rest >= 0x80)
            {
                Write((byte)(rest | 0x80));
                rest = rest >> 7;
            }
            Write((byte)rest);
        }
        
        
        /// <summary>
        /// Dispatches on the runtime type to the plain fixed-layout Write overload, never an
        /// optimized form. Byte and Int32 arrays are matched by exact type. Types not listed write
        /// nothing, and a null value reaches value.GetType() and throws, so callers must pass a
        /// non-null value.
        /// </summary>
        public void WriteObject(Object value)
        {
            if (value is Int32) { Write((Int32)value); return; }
            if (value is Int16) { Write((Int16)value); return; }
            if (value is Int64) { Write((Int64)value); return; }
            if (value is UIN) { Write((UIN)value); return; }
            if (value is Guid) { Write((Guid)value); return; }
            if (value is byte) { Write((byte)value); return; }
            if (value is bool) { Write((bool)value); return; }
            if (value is float) { Write((float)value); return; }
            if (value is double) { Write((double)value); return; }
            if (value.GetType() == typeof(byte[])) { Write((byte[])value); return; }
            if (value is string) { Write((string)value); return; }
            if (value is DateTime) { Write((DateTime)value); return; }
            if (value is UInt32) { Write((UInt32)value); return; }
            if (value is UInt16) { Write((UInt16)value); return; }
            if (value is UInt64) { Write((UInt64)value); return; }
            if (value is sbyte) { Write((sbyte)value); return; }
            if (value.GetType() == typeof(Int32[])) { Write((Int32[])value); return; }
        }
        /// <summary>
        /// Encodes true as 0x01 and false as 0x00.
        /// </summary>
        public void Write(bool n)
        {
            resize(1);
            Buffer.BlockCopy(n ? new byte[] { 0x01 } : new byte[1], 0, buffer, position, 1);
            position++;
        }
        /// <summary>
        /// Booleans have no compact form, so this writes the same single byte as Write.
        /// </summary>
        public void WriteOptimized(bool n)
        {
            Write(n);
        }
        public void Write(Int32 n)
        {
            resize(4);
            Buffer.BlockCopy(BitConverter.GetBytes(n), 0, buffer, position, 4);
            position += 4;
        }
        public void WriteOptimized(Int32 n)
        {
            Write7BitEncodedInt32(n);
        }
        public void Write(Int64 n)
        {
            resize(8);
            Buffer.BlockCopy(BitConverter.GetBytes(n), 0, buffer, position, 8);
            position += 8;
        }
        public void WriteOptimized(Int64 n)
        {
            Write7BitEncodedInt64(n);
        }
        public void Write(Int16 n)
        {
            resize(2);
            Buffer.BlockCopy(BitConverter.GetBytes(n), 0, buffer, position, 2);
            position += 2;
        }
        /// <summary>
        /// Int16, byte, UInt16, sbyte, strings, arrays and DateTime have no optimized form; their
        /// WriteOptimized overloads produce exactly the Write bytes.
        /// </summary>
        public void WriteOptimized(Int16 n)
        {
            Write(n);
        }
        public void Write(byte n)
        {
            resize(1);
            buffer[position] = n;
            position++;
        }
        public void WriteOptimized(byte n)
        {
            Write(n);
        }
        public void Write(UInt32 n)
        {
            resize(4);
            Buffer.BlockCopy(BitConverter.GetBytes(n), 0, buffer, position, 4);
            position += 4;
        }
        public void WriteOptimized(UInt32 n)
        {
            Write7BitEncodedUInt32(n);
        }
        public void Write(UInt64 n)
        {
            resize(8);
            Buffer.BlockCopy(BitConverter.GetBytes(n), 0, buffer, position, 8);
            position += 8;
        }
        public void WriteOptimized(UInt64 n)
        {
            Write7BitEncodedUInt64(n);
        }
        public void Write(UInt16 n)
        {
            resize(2);
            Buffer.BlockCopy(BitConverter.GetBytes(n), 0, buffer, position, 2);
            position += 2;
        }
        public void WriteOptimized(UInt16 n)
        {
            Write(n);
        }
        /// <summary>
        /// Takes the first byte of the value widened to short, which on little-endian platforms is
        /// the sbyte's two's-complement byte; for example, -1 is written as 0xFF.
        /// </summary>
        public void Write(sbyte n)
        {
            resize(1);
            Buffer.BlockCopy(BitConverter.GetBytes((short)n), 0, buffer, position, 1);
            position += 1;
        }
        public void WriteOptimized(sbyte n)
        {
            Write(n);
        }
        public void Write(float n)
        {
            resize(4);
            Buffer.BlockCopy(BitConverter.GetBytes(n), 0, buffer, position, 4);
            position += 4;
        }
        public void WriteOptimized(float n)
        {
            Write7BitEncodedFloat(n);
        }
        public void Write(double n)
        {
            resize(8);
            Buffer.BlockCopy(BitConverter.GetBytes(n), 0, buffer, position, 8);
            position += 8;
        }
        public void WriteOptimized(double n)
        {
            Write7BitEncodedDouble(n);
        }
        /// <summary>
        /// The layout is a 4-byte length followed by the raw bytes. Null and empty both write
        /// length 0, so a reader cannot tell them apart. Arrays longer than Int32.MaxValue are
        /// reported through GError and nothing is written.
        /// </summary>
        public void Write(byte[] n)
        {
            if (n != null && n.LongLength > Int32.MaxValue)
            {
                GError.AddError("GBufferWriter write array lengt too long");
                return;
            }
            if (n != null && n.Length > 0)
            {
                resize(4 + n.Length);
                Buffer.BlockCopy(BitConverter.GetBytes(n.Length), 0, buffer, position, 4);
                position += 4;
                Buffer.BlockCopy(n, 0, buffer, position, n.Length);
                position += n.Length;
            }
            else
            {
                resize(4);
                Buffer.BlockCopy(BitConverter.GetBytes(0), 0, buffer, position, 4);
                position += 4;
            }
        }
        public void WriteOptimized(byte[] n)
        {
            Write(n);
        }
        /// <summary>
        /// The length prefix here counts elements, not bytes, and the payload is n.Length * 4 bytes
        /// in platform byte order. Example: {1, 2} writes the prefix 2 and then eight bytes, 12 in
        /// all.
        /// </summary>
        public void Write(Int32[] n)
        {
            if (n != null && n.LongLength > Int32.MaxValue)
            {
                GError.AddError("GBufferWriter write array lengt too long");
                return;
            }
            if (n != null && n.Length > 0)
            {
                resize(4 + n.Length * 4);
                Buffer.BlockCopy(BitConverter.GetBytes(n.Length), 0, buffer, position, 4);
                position += 4;
                Buffer.BlockCopy(n, 0, buffer, position, n.Length * 4);
                position += n.Length * 4;
            }
            else
            {
                resize(4);
                Buffer.BlockCopy(BitConverter.GetBytes(0), 0, buffer, position, 4);
                position += 4;
            }
        }
        public void WriteOptimized(Int32[] n)
        {
            Write(n);
        }
        /// <summary>
        /// Unlike the Int32 array form, the prefix here counts bytes: UTF-16 uses two bytes per
        /// char, so "abc" writes the prefix 6 and then six bytes. Null and empty both write the
        /// prefix 0.
        /// </summary>
        public void Write(string n)
        {
            if (!String.IsNullOrEmpty(n))
            {
                resize(4 + n.Length * 2);
                Buffer.BlockCopy(BitConverter.GetBytes(n.Length * 2), 0, buffer, position, 4);
                position += 4;

                byte[] bytes = Encoding.Unicode.GetBytes(n);

                Buffer.BlockCopy(bytes, 0, buffer, position, bytes.Length);
                position += n.Length * 2;
            }
            else
            {
                resize(4);
                Buffer.BlockCopy(BitConverter.GetBytes(0), 0, buffer, position, 4);
                position += 4;
            }
        }
        public void WriteOptimized(string n)
        {
            Write(n);
        }
        /// <summary>
        /// Writes a flag byte: a lone 0 for EmptyUin (one byte), or 1 followed by the 8 UIN bytes
        /// (nine bytes).
        /// </summary>
        public void WriteOptimized(UIN n)
        {
            if (n == UIN.EmptyUin)
            {
                resize(1);
                buffer[position] = 0;
                position++;
            }
            else
            {
                resize(1);
                buffer[position] = 1;
                position++;
                resize(8);
                Buffer.BlockCopy(n.GetBytes(), 0, buffer, position, 8);
                position += 8;
            }
        }
        /// <summary>
        /// Always 8 bytes, including for EmptyUin.
        /// </summary>
        public void Write(UIN n)
        {
            resize(8);
            Buffer.BlockCopy(n.GetBytes(), 0, buffer, position, 8);
            position += 8;

        }
        public void Write(Guid n)
        {
            resize(16);
            Buffer.BlockCopy(n.ToByteArray(), 0, buffer, position, 16);
            position += 16;
        }
        /// <summary>
        /// Same flag scheme as the UIN form: Guid.Empty takes one byte and any other Guid takes 17.
        /// </summary>
        public void WriteOptimized(Guid n)
        {
            if (n == Guid.Empty)
            {
                resize(1);
                buffer[position] = 0;
                position++;
            }
            else
            {
                resize(1);
                buffer[position] = 1;
                position++;
                resize(16);
                Buffer.BlockCopy(n.ToByteArray(), 0, buffer, position, 16);
                position += 16;
            }
        }
        /// <summary>
        /// Stores only Ticks, so the DateTimeKind is not kept in the 8 bytes.
        /// </summary>
        public void Write(DateTime n)
        {
            resize(8);
            Buffer.BlockCopy(BitConverter.GetBytes(n.Ticks), 0, buffer, position, 8);
            position += 8;
        }
        public void WriteOptimized(DateTime n)
        {
            Write(n);
        }
        
        /// <summary>
        /// Returns a new array of exactly position bytes and leaves the writer usable; later writes
        /// do not change the returned copy.
        /// </summary>
        public byte[] ToArray()
        {
            byte[] result = new byte[position];
            Buffer.BlockCopy(buffer, 0, result, 0, position);
            return result;
        }
         
    }
}
