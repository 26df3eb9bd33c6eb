/*
 * Wraps a byte array, either passed in or loaded whole from a file, and decodes values from it in
 * sequence, using the shared Position field as the only cursor so each read starts where the
 * previous one ended. Fixed-width readers apply BitConverter at Position. The Optimized readers
 * for 32- and 64-bit integers, Single and Double use a 7-bit variable-length format built on
 * ReadByte. Strings, byte arrays and int arrays carry a 4-byte length prefix. Read<T> dispatches
 * to the plain reader for each supported type, and values must be read in exactly the order and
 * formats they were written, since nothing in the buffer marks where one field ends.
 */
using System;
using System.Text;
using System.IO;

namespace GServer
{
    /// <summary>
    /// Reads little-endian values (as BitConverter gives on common hardware) from a byte buffer,
    /// advancing Position. A short buffer never throws from the fixed-size readers: they report
    /// through GError, set Position to the end and return a default value.
    /// </summary>
    public class GBufferReader : IDisposable
    {
        /// <summary>
        /// Backing array, read in place; the constructor stores the caller's array without copying,
        /// so later changes to that array show up in later reads.
        /// </summary>
        private byte[] buffer;
        /// <summary>
        /// Index of the next unread byte; it is public so callers can rewind or skip, and every
        /// reader checks buffer.Length - Position before touching bytes.
        /// </summary>
        public Int32 Position = 0;
        /// <summary>
        /// Set only by the constructors; the readers check buffer.Length instead, and Dispose
        /// leaves this value as it was.
        /// </summary>
        public Int32 Length = 0;

        /// <summary>
        /// Drops the array reference and resets Position; any read after this dereferences a null
        /// buffer and throws NullReferenceException, so disposing must come after the last read.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                buffer = null;
                Position = 0;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Takes the array as is; with null, Length stays 0 and buffer stays null, so a non-null
        /// array is a precondition for any read.
        /// </summary>
        public GBufferReader(byte[] buf)
        {
            buffer = buf;
            if (buf != null) Length = buf.Length;
        }

        /// <summary>
        /// Loads the whole file into a new array. A missing file raises no exception: the message
        /// goes to GError and the buffer becomes empty, so every later read takes its end-of-buffer
        /// path.
        /// </summary>
        public GBufferReader(string fileName)
        {
            if (File.Exists(fileName))
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    Byte[] buff = new Byte[fs.Length];
                    fs.Read(buff, 0, buff.Length);
                    buffer = buff;
                    Length = buff.Length;
                }
            }
            else
            {
                buffer = new byte[0];
                GError.AddError("GBufferReader constructor Error: file " + fileName + " not found.");
            }
        }

        #region Read7Bit

        /// <summary>
        /// Decodes a header byte and trailing bytes into an n-byte array filled from its end.
        /// Header 0 gives n zero bytes; above 10, 10 is subtracted to get x; then x - 1 more bytes
        /// go into b[n-1], b[n-2] and so on. Example: n = 4, header 13 gives x = 3 and reads two
        /// bytes into b[3] then b[2], leaving b[0] and b[1] zero. If x exceeds n, only the header
        /// is consumed and the array stays all zero.
        /// </summary>
        internal byte[] readOptimizedBytes(Int32 n)
        {
            byte h = this.ReadByte();
            byte[] b = new byte[n];
            if (h == 0)
                return new byte[n];

            Int32 x = h;
            if (h > 10) x = h - 10;

            if (n - x >= 0)
            {
                for (Int32 i = 1; i < x; i++)
                    b[n - i] = this.ReadByte();
                return b;
            }
            else return b;
        }

        /// <summary>
        /// Each byte adds its low 7 bits at the next shift, and a set high bit means another byte
        /// follows; 0xAC 0x02 gives 44 | (2 &lt;&lt; 7) = 300. A fifth byte that still has its high
        /// bit set pushes shift to 35 and throws FormatException. Past the end, ReadByte returns 0,
        /// which ends the loop after GError has logged it.
        /// </summary>
        protected internal Int32 Read7BitEncodedInt32(String fieldName)
        {
            Int32 result = 0;
            Int32 shift = 0;
            Byte b;
            do
            {
                if (shift == 35)
                {
                    throw new FormatException("Format_Bad7BitInt32");
                }
                b = this.ReadByte();
                result |= ((Int32)(b & 127)) << shift;
                shift += 7;
            } while ((b & 128) != 0);
            return result;
        }

        /// <summary>
        /// Same loop and limit as the signed version, but it accumulates into UInt32: 0xFF 0xFF
        /// 0xFF 0xFF 0x0F gives 4294967295 here and -1 in Read7BitEncodedInt32.
        /// </summary>
        protected internal UInt32 Read7BitEncodedUInt32(String fieldName)
        {
            UInt32 result = 0;
            Int32 shift = 0;
            Byte b;
            do
            {
                if (shift == 35)
                {
                    throw new FormatException("Format_Bad7BitInt32");
                }
                b = this.ReadByte();
                result |= ((UInt32)(b & 127)) << shift;
                shift += 7;
            } while ((b & 128) != 0);
            return result;
        }

        /// <summary>
        /// Unlike the 32-bit decoders it counts no bytes, so it ends only on a byte whose high bit
        /// is clear; the 0 that ReadByte returns at the end of the buffer is such a byte.
        /// </summary>
        protected internal Int64 Read7BitEncodedInt64(String fieldName)
        {
            Int64 result = 0;
            Int32 shift = 0;
            Byte b;
            do
            {
                b = this.ReadByte();
                result |= ((Int64)(b & 127)) << shift;
                shift += 7;
            } while ((b & 128) != 0);
            return result;
        }

        /// <summary>
        /// Decodes into an Int64 exactly as Read7BitEncodedInt64 does, then round-trips the 8 bytes
        /// through GetBytes and ToUInt64, keeping the bits unchanged; an accumulated -1 becomes
        /// 18446744073709551615.
        /// </summary>
        protected internal UInt64 Read7BitEncodedUInt64(String fieldName)
        {
            Int64 result = 0;
            Int32 shift = 0;
            Byte b;
            do
            {
                b = this.ReadByte();
                result |= ((Int64)(b & 127)) << shift;
                shift += 7;
            } while ((b & 128) != 0);
            return BitConverter.ToUInt64(BitConverter.GetBytes(result), 0);
        }

        /// <summary>
        /// The float's raw IEEE 754 bits travel as a 7-bit unsigned integer and are reinterpreted
        /// here; 0x3F800000 decodes to 1.0f and already takes five bytes, since its highest set bit
        /// is bit 29.
        /// </summary>
        protected internal Single Read7BitEncodedFloat(String fieldName)
        {
            UInt32 result = Read7BitEncodedUInt32(fieldName);
            return BitConverter.ToSingle(BitConverter.GetBytes(result), 0);
        }

        /// <summary>
        /// The signed 64-bit varint is taken as raw bits by Int64BitsToDouble, so
        /// 0x3FF0000000000000 decodes to 1.0.
        /// </summary>
        protected internal Double Read7BitEncodedDouble(String fieldName)
        {
            Int64 result = Read7BitEncodedInt64(fieldName);
            return BitConverter.Int64BitsToDouble(result);
        }

        #endregion Read7Bit

        /// <summary>
        /// Compares typeof(T) against each supported type in turn; boxing through Object is what
        /// lets a concrete result be returned as T. Types not listed, Int32[] among them, fall back
        /// to GConvert.ToDefault&lt;T&gt;() and consume no bytes.
        /// </summary>
        public T Read<T>()
        {
            if (typeof(T) == typeof(Int32)) return (T)(Object)ReadInt32();
            if (typeof(T) == typeof(Int16)) return (T)(Object)ReadInt16();
            if (typeof(T) == typeof(Int64)) return (T)(Object)ReadInt64();
            if (typeof(T) == typeof(Byte)) return (T)(Object)ReadByte();
            if (typeof(T) == typeof(Boolean)) return (T)(Object)ReadBoolean();
            if (typeof(T) == typeof(Single)) return (T)(Object)ReadSingle();
            if (typeof(T) == typeof(Double)) return (T)(Object)ReadDouble();
            if (typeof(T) == typeof(Byte[])) return (T)(Object)ReadBytes();
            if (typeof(T) == typeof(String)) return (T)(Object)ReadString();
            if (typeof(T) == typeof(DateTime)) return (T)(Object)ReadDateTime();

            if (typeof(T) == typeof(UInt32)) return (T)(Object)ReadUInt32();
            if (typeof(T) == typeof(UInt16)) return (T)(Object)ReadUInt16();
            if (typeof(T) == typeof(UInt64)) return (T)(Object)ReadUInt64();
            if (typeof(T) == typeof(SByte)) return (T)(Object)ReadSByte();
            if (typeof(T) == typeof(UIN)) return (T)(Object)ReadUIN();
            if (typeof(T) == typeof(Guid)) return (T)(Object)ReadGuid();
            else return GConvert.ToDefault<T>();
        }

        public Boolean ReadBoolean() { return ReadBoolean(""); }
        /// <summary>
        /// Only the byte value 1 counts as true; 0, 2 and 255 all read as false.
        /// </summary>
        public Boolean ReadBoolean(String fieldName)
        {
            if (buffer.Length - Position < 1)
            {
                // Parking Position at the end makes every later read fail the same check,
                // so one overrun does not turn into reading unrelated data.
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadBool end array");
                return false;
            }
            Int32 ii = Position;
            Position += 1;
            byte ret = buffer[ii];
            return ret == 1;
        }

        public Boolean ReadOptimizedBoolean() { return ReadOptimizedBoolean(""); }
        /// <summary>
        /// For booleans, bytes, sbytes, 16-bit integers, strings, byte arrays, int arrays and
        /// DateTime the Optimized layout is the plain one; only the 32- and 64-bit integers, Single
        /// and Double switch to the varint decoders.
        /// </summary>
        public Boolean ReadOptimizedBoolean(String fieldName) { return ReadBoolean(fieldName); }

        public Int32 ReadInt32() { return ReadInt32(""); }
        /// <summary>
        /// Needs 4 bytes from Position; BitConverter takes them in the machine's byte order, so 01
        /// 00 00 00 gives 1 on little-endian hardware.
        /// </summary>
        public Int32 ReadInt32(String fieldName)
        {
            if (buffer.Length - Position < 4)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadInt32 end array");
                return 0;
            }
            Int32 ii = Position;
            Position += 4;
            return BitConverter.ToInt32(buffer, ii);
        }

        public Int32 ReadOptimizedInt32() { return ReadOptimizedInt32(""); }
        public Int32 ReadOptimizedInt32(String fieldName) { return Read7BitEncodedInt32(fieldName); }

        public Int16 ReadInt16() { return ReadInt16(""); }
        public Int16 ReadInt16(String fieldName)
        {
            if (buffer.Length - Position < 2)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadInt16 end array");
                return 0;
            }
            Int32 ii = Position;
            Position += 2;
            return BitConverter.ToInt16(buffer, ii);
        }

        public Int16 ReadOptimizedInt16() { return ReadOptimizedInt16(""); }
        public Int16 ReadOptimizedInt16(String fieldName) { return ReadInt16(fieldName); }

        public Int64 ReadInt64() { return ReadInt64(""); }
        public Int64 ReadInt64(String fieldName)
        {
            if (buffer.Length - Position < 8)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadInt64 end array");
                return 0;
            }
            Int32 ii = Position;
            Position += 8;
            return BitConverter.ToInt64(buffer, ii);
        }

        public Int64 ReadOptimizedInt64() { return ReadOptimizedInt64(""); }
        public Int64 ReadOptimizedInt64(String fieldName) { return Read7BitEncodedInt64(fieldName); }

        public Byte ReadByte() { return ReadByte(""); }
        /// <summary>
        /// The varint decoders and the flag checks are built on this reader, so the 0 it returns at
        /// the end of the buffer is what stops their loops on truncated input.
        /// </summary>
        public Byte ReadByte(String fieldName)
        {
            if (buffer.Length - Position < 1)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadByte end array");
                return 0;
            }
            Int32 ii = Position;
            Position += 1;
            return buffer[ii];
        }

        public Byte ReadOptimizedByte() { return ReadOptimizedByte(""); }
        public Byte ReadOptimizedByte(String fieldName) { return ReadByte(fieldName); }

        public SByte ReadSByte() { return ReadSByte(""); }
        /// <summary>
        /// Reinterprets the byte as two's complement, so 0xFF reads as -1.
        /// </summary>
        public SByte ReadSByte(String fieldName)
        {
            if (buffer.Length - Position < 1)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadSByte end array");
                return 0;
            }
            Int32 ii = Position;
            Position += 1;
            return (SByte)buffer[ii];
        }

        public SByte ReadOptimizedSByte() { return ReadOptimizedSByte(""); }
        public SByte ReadOptimizedSByte(String fieldName) { return ReadSByte(fieldName); }


        public UInt32 ReadUInt32() { return ReadUInt32(""); }
        public UInt32 ReadUInt32(String fieldName)
        {
            if (buffer.Length - Position < 4)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadUint32 end array");
                return 0;
            }
            Int32 ii = Position;
            Position += 4;
            return BitConverter.ToUInt32(buffer, ii);
        }

        public UInt32 ReadOptimizedUInt32() { return ReadOptimizedUInt32(""); }
        public UInt32 ReadOptimizedUInt32(String fieldName) { return Read7BitEncodedUInt32(fieldName); }

        public UInt16 ReadUInt16() { return ReadUInt16(""); }
        public UInt16 ReadUInt16(String fieldName)
        {
            if (buffer.Length - Position < 2)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadUint16 end array");
                return 0;
            }

            Int32 ii = Position;
            Position += 2;
            return BitConverter.ToUInt16(buffer, ii);
        }

        public UInt16 ReadOptimizedUInt16() { return ReadOptimizedUInt16(""); }
        public UInt16 ReadOptimizedUInt16(String fieldName) { return ReadUInt16(fieldName); }

        public UInt64 ReadUInt64() { return ReadUInt64(""); }
        public UInt64 ReadUInt64(String fieldName)
        {
            if (buffer.Length - Position < 8)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadUint32 end array");
                return 0;
            }

            Int32 ii = Position;
            Position += 8;
            return BitConverter.ToUInt64(buffer, ii);
        }

        public UInt64 ReadOptimizedUInt64() { return ReadOptimizedUInt64(""); }
        public UInt64 ReadOptimizedUInt64(String fieldName) { return Read7BitEncodedUInt64(fieldName); }

        public Single ReadSingle() { return ReadSingle(""); }
        public Single ReadSingle(String fieldName)
        {
            if (buffer.Length - Position < 4)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadSingle end array");
                return 0;
            }

            Int32 ii = Position;
            Position += 4;
            return BitConverter.ToSingle(buffer, ii);
        }

        public Single ReadOptimizedSingle() { return ReadOptimizedSingle(""); }
        public Single ReadOptimizedSingle(String fieldName) { return Read7BitEncodedFloat(fieldName); }

        public Double ReadDouble() { return ReadDouble(""); }
        public Double ReadDouble(String fieldName)
        {
            if (buffer.Length - Position < 8)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadDouble end array");
                return 0;
            }

            Int32 ii = Position;
            Position += 8;
            return BitConverter.ToDouble(buffer, ii);
        }

        public Double ReadOptimizedDouble() { return ReadOptimizedDouble(""); }
        public Double ReadOptimizedDouble(String fieldName) { return Read7BitEncodedDouble(fieldName); }

        public String ReadString() { return ReadString(""); }
        /// <summary>
        /// The prefix counts bytes, not characters, and the text is UTF-16 little-endian, so "Hi"
        /// is stored as 4 followed by 48 00 69 00. A buffer too short for the prefix returns an
        /// empty string without a GError report.
        /// </summary>
        public String ReadString(String fieldName)
        {
            if (buffer.Length - Position < 4)
            {
                Position = buffer.Length;
                return "";
            }

            Int32 strLength = BitConverter.ToInt32(buffer, Position);
            Position += 4;

            // A prefix of zero or less, or one longer than what remains, yields an empty string;
            // Position has already moved past the prefix and is not moved back, so the next read
            // begins at the byte after it.
            if (strLength > 0 && buffer.Length - Position >= strLength)
            {
                Int32 ii = Position;
                Position += strLength;

                return Encoding.Unicode.GetString(buffer, ii, strLength);
            }
            else
                return "";

        }

        public String ReadOptimizedString() { return ReadOptimizedString(""); }
        public String ReadOptimizedString(String fieldName) { return ReadString(fieldName); }

        public Byte[] ReadBytes() { return ReadBytes(""); }
        /// <summary>
        /// Same prefix rules as ReadString, but a buffer too short for the prefix is reported, and
        /// both an invalid and a zero-length prefix come back as null rather than an empty array.
        /// </summary>
        public Byte[] ReadBytes(String fieldName)
        {
            if (buffer.Length - Position < 4)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadByteArray end array");
                return null;
            }

            Int32 strLength = BitConverter.ToInt32(buffer, Position);
            Position += 4;

            if (strLength > 0 && buffer.Length - Position >= strLength)
            {
                Int32 ii = Position;
                Position += strLength;
                Byte[] rBytes = new Byte[strLength];
                // Copies into a new array, so the result does not share storage with the reader's
                // buffer.
                Buffer.BlockCopy(buffer, ii, rBytes, 0, strLength);
                return rBytes;
            }
            else
                return null;
        }

        public Byte[] ReadOptimizedBytes() { return ReadOptimizedBytes(""); }
        public Byte[] ReadOptimizedBytes(String fieldName) { return ReadBytes(fieldName); }

        public Int32[] ReadIntArray() { return ReadIntArray(""); }
        public Int32[] ReadIntArray(String fieldName)
        {
            if (buffer.Length - Position < 4)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadByteArray end array");
                return null;
            }

            Int32 strLength = BitConverter.ToInt32(buffer, Position);
            Position += 4;

            // Here the prefix counts elements. Comparing it with the remaining bytes divided by 4
            // keeps strLength * 4 from overflowing; with 10 bytes left, counts up to 2 pass and 3
            // is rejected.
            if (strLength > 0 && strLength <= (buffer.Length - Position) / 4)
            {
                Int32 ii = Position;
                Position += strLength * 4;
                Int32[] rBytes = new Int32[strLength];
                // BlockCopy moves raw bytes, so each element is taken in the machine's byte order,
                // the same as BitConverter.ToInt32.
                Buffer.BlockCopy(buffer, ii, rBytes, 0, strLength * 4);
                return rBytes;
            }
            else
                return null;
        }

        public Int32[] ReadOptimizedIntArray() { return ReadOptimizedIntArray(""); }
        public Int32[] ReadOptimizedIntArray(String fieldName) { return ReadIntArray(fieldName); }

        public UIN ReadOptimizedUIN() { return ReadOptimizedUIN(""); }
        /// <summary>
        /// A flag byte comes before the value: 0 yields UIN.EmptyUin after consuming only that
        /// byte, and anything else must be followed by 8 bytes, which are passed as a copy to the
        /// UIN constructor. ReadUIN expects the same 8 bytes with no flag.
        /// </summary>
        public UIN ReadOptimizedUIN(String fieldName)
        {
            if (buffer.Length - Position < 1)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadUIN end array");
                return UIN.EmptyUin;
            }

            byte zeros = ReadByte();

            if (zeros == 0)
                return UIN.EmptyUin;

            if (buffer.Length - Position < 8)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadUIN end array");
                return UIN.EmptyUin;
            }

            Int32 ii = Position;
            Position += 8;

            Byte[] rBytes = new Byte[8];
            Buffer.BlockCopy(buffer, ii, rBytes, 0, 8);

            return new UIN(rBytes);
        }

        public Guid ReadOptimizedGuid() { return ReadOptimizedGuid(""); }
        /// <summary>
        /// Same flag scheme as ReadOptimizedUIN with a 16-byte payload, so a 0 flag yields
        /// Guid.Empty after consuming one byte instead of seventeen.
        /// </summary>
        public Guid ReadOptimizedGuid(String fieldName)
        {
            if (buffer.Length - Position < 1)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadGuid end array");
                return Guid.Empty;
            }

            byte zeros = ReadByte();

            if (zeros == 0)
                return Guid.Empty;

            if (buffer.Length - Position < 16)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadGuid end array");
                return Guid.Empty;
            }

            Int32 ii = Position;
            Position += 16;

            Byte[] rBytes = new Byte[16];
            Buffer.BlockCopy(buffer, ii, rBytes, 0, 16);

            // new Guid(byte[]) requires exactly 16 bytes, which the fixed-size copy supplies.
            return new Guid(rBytes);
        }

        public UIN ReadUIN() { return ReadUIN(""); }
        public UIN ReadUIN(String fieldName)
        {
            if (buffer.Length - Position < 8)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadUIN end array");
                return UIN.EmptyUin;
            }

            Int32 ii = Position;
            Position += 8;

            Byte[] rBytes = new Byte[8];
            Buffer.BlockCopy(buffer, ii, rBytes, 0, 8);

            return new UIN(rBytes);
        }

        public Guid ReadGuid() { return ReadGuid(""); }
        public Guid ReadGuid(String fieldName)
        {
            if (buffer.Length - Position < 16)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadGuid end array");
                return Guid.Empty;
            }

            Int32 ii = Position;
            Position += 16;

            Byte[] rBytes = new Byte[16];
            Buffer.BlockCopy(buffer, ii, rBytes, 0, 16);

            return new Guid(rBytes);
        }

        public DateTime ReadDateTime() { return ReadDateTime(""); }
        /// <summary>
        /// The 8 bytes are a tick count passed to the DateTime constructor, giving Kind
        /// Unspecified; a count outside DateTime's range throws ArgumentOutOfRangeException instead
        /// of going through GError.
        /// </summary>
        public DateTime ReadDateTime(String fieldName)
        {
            if (buffer.Length - Position < 8)
            {
                Position = buffer.Length;
                GError.AddError(fieldName + " ReadDateTime end array");
                return DateTime.MinValue;
            }
            Int32 ii = Position;
            Position += 8;
            return new DateTime(BitConverter.ToInt64(buffer, ii));
        }

        public DateTime ReadOptimizedDateTime(String fieldName) { return ReadDateTime(fieldName); }
    }

}
