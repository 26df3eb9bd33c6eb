/*
 * Wraps a 64-bit unsigned value as an identifier with value equality and conversions to and from
 * bytes, long, hex strings and Guid. New values come from newUin, which packs coarse time, low
 * tick bits and a rolling counter into eight bytes and shuffles them under a lock. The MD5 helpers
 * take the first eight bytes of a hash. Zero is the empty value, and short or unparsable input to
 * the byte and string loaders yields it. Serialization keeps one ulong, both through ISerializable
 * under the name "uin" and through BinaryWriter and BinaryReader.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;

namespace GServer
{
    [Serializable]
    public struct UIN : ISerializable
    {
        /// <summary>
        /// Cycles from 1 to 65534 and then 0 across all calls to newUin; guarded by newLocker.
        /// </summary>
        private static ushort counter = 0;
        private static object newLocker = new object();
        /// <summary>
        /// A shared Random, used only inside the lock because Random instances are not thread-safe.
        /// </summary>
        private static Random random = new Random();

        /// <summary>
        /// The whole state; zero means EmptyUin.
        /// </summary>
        private ulong uin;

        /// <summary>
        /// Returns a fresh zero value; comparing with == against it checks for zero.
        /// </summary>
        public static UIN EmptyUin
        {
            get { return new UIN(0); }
        }

        public static UIN NewUin
        {
            get { return newUin(); }
        }

        // Special serialization CTOR
        public UIN(SerializationInfo si, StreamingContext ctx)
        {
            uin = (ulong)si.GetValue("uin", typeof(ulong));
        }
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext ctx)
        {
            info.AddValue("uin", uin);
        }

        /// <summary>
        /// Builds 8 bytes from three parts: a seconds count taken from the current date and time
        /// fields (years of 365 days and months of 30 days from a fixed base year), the low 16 bits
        /// of Ticks, and the counter. The bytes are then randomly permuted by drawing each output
        /// byte from the remaining list, so the time fields sit at no fixed positions. The lock
        /// serializes the counter updates and the use of the shared Random.
        /// </summary>
        private static UIN newUin()
        {
            lock (newLocker)
            {
                uint sec = (uint)(((DateTime.Now.Year - 2010) * 365 * 24 * 3600) + (DateTime.Now.Month * 30 * 24 * 3600) + (DateTime.Now.Day * 24 * 3600) + (DateTime.Now.Hour * 3600) + (DateTime.Now.Minute * 60) + (DateTime.Now.Second));
                ushort ms = BitConverter.ToUInt16(BitConverter.GetBytes(DateTime.Now.Ticks), 0);
                // After 65534 the counter wraps to 0, so one full cycle is 65535 values.
                if (counter >= UInt16.MaxValue - 1)
                {
                    counter = 0;
                }
                else
                {
                    counter++;
                }
                byte[] array = new byte[8];
                Buffer.BlockCopy(BitConverter.GetBytes(sec), 0, array, 0, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(ms), 0, array, 4, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(counter), 0, array, 6, 2);
                byte[] rnd = new byte[8];
                List<byte> list = new List<byte>(array);
                for (int i = 0; i < 8; i++)
                {
                    int pos = random.Next(8 - i);
                    rnd[i] = list[pos];
                    list.RemoveAt(pos);
                }
                return new UIN(rnd);
            }
        }
        public UIN(ulong value)
        {
            uin = value;
        }
        /// <summary>
        /// Reinterprets the bits, so -1 becomes ulong.MaxValue and round-trips through ToLong.
        /// </summary>
        public UIN(long value)
        {
            uin = BitConverter.ToUInt64(BitConverter.GetBytes(value), 0);
        }
        /// <summary>
        /// XORs the low and high 32-bit halves, so values that are equal under == hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)uin ^ (int)(uin >> 32);
        }
        /// <summary>
        /// Accepts several kinds: another UIN, a ulong, a long compared by bit pattern, a byte
        /// array of at least 8 bytes compared by its first eight, or a string parsed with
        /// LoadFromString. Anything else, including null, gives false. The == operator only accepts
        /// UIN operands.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is UIN)
                return this.uin == ((UIN)obj).uin;
            if (obj is ulong)
                return uin == (ulong)obj;
            if (obj is long)
                return uin == BitConverter.ToUInt64(BitConverter.GetBytes((long)obj), 0);
            if (obj is byte[] && ((byte[])obj).Length > 7)
                return uin == BitConverter.ToUInt64((byte[])obj, 0);
            if (obj is string)
                return this.uin == ((UIN)((string)obj)).uin;

            return false;
        }
        public byte[] ToBytes()
        {
            return BitConverter.GetBytes(uin);
        }
        public ulong ToULong()
        {
            return uin;
        }
        public long ToLong()
        {
            return BitConverter.ToInt64(BitConverter.GetBytes(uin), 0);
        }
        /// <summary>
        /// Reads the first 8 bytes; null or shorter input gives zero rather than throwing.
        /// </summary>
        public UIN(byte[] value)
        {
            if (value != null && value.Length > 7)
                uin = BitConverter.ToUInt64(value, 0);
            else
                uin = 0;
        }
        /// <summary>
        /// Needs at least 8 bytes starting at position; otherwise the value is zero.
        /// </summary>
        public UIN(byte[] value, int position)
        {
            if (value != null && value.Length - position >= 8)
                uin = BitConverter.ToUInt64(value, position);
            else
                uin = 0;
        }
        
        public static implicit operator byte[](UIN value)
        {
            return BitConverter.GetBytes(value.uin);
        }
        /// <summary>
        /// Gives the 16-digit hex form, which the string conversion below parses back.
        /// </summary>
        public static implicit operator string(UIN value)
        {
            return value.ToHexString();
        }
        public static implicit operator UIN(string value)
        {
            return UIN.LoadFromString(value);
        }

        public static implicit operator UIN(long value)
        {
            return new UIN(value);
        }
        /// <summary>
        /// Fills the first 8 Guid bytes with the UIN bytes and the rest with rearranged copies of
        /// them. The reverse conversion keeps only the first 8 bytes of ToByteArray, so converting
        /// UIN to Guid and back returns the same value.
        /// </summary>
        public static implicit operator Guid(UIN value)
        {
            byte[] bytes = value.ToBytes();
            return new Guid(new byte[] { bytes[0], bytes[1], bytes[2], bytes[3], bytes[4], bytes[5], bytes[6], bytes[7], bytes[3], bytes[2], bytes[5], bytes[6], bytes[1], bytes[0], bytes[7], bytes[6] });


        }
        public static implicit operator UIN(Guid value)
        {
            byte[] bytes = value.ToByteArray();
            return new UIN(new byte[] { bytes[0], bytes[1], bytes[2], bytes[3], bytes[4], bytes[5], bytes[6], bytes[7] });

        }
        /// <summary>
        /// Combines by byte-wise XOR, not addition: it is commutative, x + x is EmptyUin, and x +
        /// EmptyUin is x.
        /// </summary>
        public static UIN operator +(UIN uin1, UIN uin2)
        {
            byte[] b1 = uin1.GetBytes();
            byte[] b2 = uin2.GetBytes();
            byte[] res = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                res[i] = (byte)(b1[i] ^ b2[i]);
            }
            return new UIN(res);
        }
        /// <summary>
        /// Appends the padded hex form, so "id=" + value gives "id=" followed by 16 digits for any
        /// nonzero value.
        /// </summary>
        public static string operator +(string str1, UIN uin2)
        {
            return str1 + uin2.ToHexString();
        }
        public static bool operator !=(UIN uin1, UIN uin2)
        {
            return !(uin1.uin == uin2.uin);
        }
        public static bool operator ==(UIN uin1, UIN uin2)
        {
            return uin1.uin == uin2.uin;
        }
        /// <summary>
        /// Null, "", "0" and strings under 5 chars give EmptyUin. Decimal parsing is tried first,
        /// except on 16 chars, the ToString form, which is always hex. If it yields 0, the string is
        /// left-padded to 16 chars, braces and hyphens are removed, and the first 16 hex digits (all
        /// that are left, if fewer) are read. Example: "12345" reads as decimal 12345, while
        /// "ABCDE" becomes "00000000000ABCDE", i.e. 0xABCDE. A failed hex parse leaves 0.
        /// </summary>
        public static UIN LoadFromString(string s)
        {
            if (s != null && s != "" && s != "0" && s.Length >= 5)
            {
                ulong u1 = 0;
                if (s.Length != 16)
                    UInt64.TryParse(s, out u1);
                if (u1 == 0 && s.Length > 4 && s.Length < 16)
                {
                    //Дополним до 16 наших симоволов
                    while (s.Length < 16) { s = "0" + s; }
                }
                if (s.Length >= 16 && u1 == 0)//если из нашей полной соки нельзя было считать ульи в десятичном формате, читаем в 16 ричном
                {
                    s = s.Replace("{", "");
                    s = s.Replace("}", "");
                    s = s.Replace("-", "");
                    s = s.Substring(0, Math.Min(16, s.Length));
                    
                    UInt64.TryParse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out u1);
                }
                return new UIN(u1);
            }
            else
                return EmptyUin;
        }
        public static UIN LoadFromBytes(byte[] b)
        {
            if (b != null && b.Length >= 8)
                return new UIN(b);
            else
                return EmptyUin;
        }
        public static UIN LoadFromBytes(byte[] b, int position)
        {
            if (b != null && b.Length - position >= 8)
                return new UIN(b, position);
            else
                return EmptyUin;
        }
        /// <summary>
        /// Returns "0" for zero and the 16-digit hex form otherwise.
        /// </summary>
        public string ToOptimisedString()
        {
            if (this.uin == 0)
                return "0";
            else
            {
                return ToHexString();
            }
        }
        public override string ToString()
        {
            return ToHexString();
        }
        public string ToDecString()
        {
            return uin.ToString();
        }
        /// <summary>
        /// Uppercase hex left-padded to 16 digits, except that zero stays "0". Example: 0xABCDE
        /// gives "00000000000ABCDE", which LoadFromString reads back as hex because the string has
        /// 16 chars.
        /// </summary>
        public string ToHexString()
        {
            string tmp = uin.ToString("X").ToUpper();
            if (tmp != "0")
                while (tmp.Length < 16) { tmp = "0" + tmp; }
            return tmp;
        }
        public byte[] GetBytes()
        {
            return BitConverter.GetBytes(uin);
        }
        /// <summary>
        /// Writes 8 bytes with BinaryWriter, which is little-endian; Deserialize reads them back.
        /// </summary>
        public void Serialize(BinaryWriter bw)
        {
            bw.Write(this.uin);
        }
        /// <summary>
        /// Assigns to this instance; because UIN is a struct, calling it on a copy leaves the
        /// original unchanged.
        /// </summary>
        public void Deserialize(BinaryReader br)
        {
            uin = br.ReadUInt64();
        }
        /// <summary>
        /// Null or empty strings give EmptyUin without hashing.
        /// </summary>
        public static UIN MD5String(string value)
        {
            if (value != null && value != "")
                return new UIN(MD5Core.GetHash(value));
            else
                return UIN.EmptyUin;
        }
        /// <summary>
        /// Unlike MD5String, this hashes an empty array; only null gives EmptyUin.
        /// </summary>
        public static UIN MD5Array(byte[] value)
        {
            if (value != null)
                return new UIN(MD5Core.GetHash(value));
            else
                return UIN.EmptyUin;
        }
        /// <summary>
        /// Reads the whole file into memory and hashes it; a missing file gives EmptyUin.
        /// </summary>
        public static UIN MD5File(string fileName)
        {
            if (File.Exists(fileName))
            {
                using (FileStream fs = new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    byte[] tmp = new byte[fs.Length];
                    fs.Read(tmp, 0, tmp.Length);
                    return new UIN(MD5Core.GetHash(tmp));
                }
            }
            else
                return UIN.EmptyUin;
        }
    }
}
