/*
 * Speaks the WebSocket side of the server's text protocol. Before login, GetCommand reads the HTTP
 * upgrade request, picks the hybi-00, hybi-07 or RFC 6455 handshake by its headers, sends the
 * matching answer and marks the client logined. After login, it turns a masked frame into the
 * hybi-00 form and cuts out one command lying between a 0 plus COM_BYTE_FIRST prefix and a
 * COM_BYTE_END or COM_BYTE_VALUE plus 255 suffix. Values inside a command are split on
 * COM_CHAR_VALUE, which is why EncodeValue and DecodeValue swap marker characters for escape
 * strings.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GServer {
    public static class GWebSocketProtocol {
        /// <summary>
        /// checkProtocol returns only wspNone, wspHybi00, wspHybi07 and wspRFC6455.
        /// </summary>
        public enum ProtocolType
        {
            wspNone,
            wspHybi00,
            wspHybi06,
            wspHybi07,
            wspHybi09,
            wspHybi10,
            wspRFC6455
        }
        /// <summary>
        /// Marker bytes of the command format: start (after a 0 byte), value separator, and end
        /// (before 255).
        /// </summary>
        public static byte COM_BYTE_FIRST = 17;
        public static byte COM_BYTE_VALUE = 18;
        public static byte COM_BYTE_END = 19;
        public static string COM_CHAR_FIRST = Convert.ToChar(COM_BYTE_FIRST).ToString();
        public static string COM_CHAR_VALUE = Convert.ToChar(COM_BYTE_VALUE).ToString();
        public static string COM_CHAR_END = Convert.ToChar(COM_BYTE_END).ToString();

        /// <summary>
        /// EncodeValue swaps each marker character for its string here, and DecodeValue swaps it
        /// back.
        /// </summary>
        private const string COM_CHAR_FIRST_REPLACE = "�11";
        private const string COM_CHAR_VALUE_REPLACE = "�12";
        private const string COM_CHAR_END_REPLACE = "�13";

        /// <summary>
        /// Fixed GUID that hybi-07 and RFC 6455 append to the client key before hashing it for
        /// Sec-WebSocket-Accept.
        /// </summary>
        private const string m_Magic = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        /// <summary>
        /// Matches every non-digit, so hybi-00 keys keep only their digits.
        /// </summary>
        private const string m_SecurityKeyRegex = "[^0-9]";

        public static byte[] SecWebSocketKey1 = Encoding.ASCII.GetBytes("Sec-WebSocket-Key1");
        public static byte[] SecWebSocketKey2 = Encoding.ASCII.GetBytes("Sec-WebSocket-Key2");
        #region Handshake helpers
        /// <summary>
        /// Fills hd from the header block before the first blank line. Splitting on CR and LF
        /// separately leaves empty entries, which, like the request line, have no ": " and are
        /// skipped. A name ends at the first ": ", so "Host: a:80" gives Host = "a:80", and a
        /// repeated name keeps its last value.
        /// </summary>
        private static void getHeaders(string data, ref GTDictionary<string, string> hd) {
            string txt = data;
            if (txt.IndexOf("\r\n\r\n") > -1) {
                txt = txt.Substring(0, txt.IndexOf("\r\n\r\n"));
            }
            string[] hs = txt.Split(new char[] { '\r', '\n' });
            foreach (string h in hs) {
                if (h.IndexOf(": ") > -1) {
                    hd[h.Substring(0, h.IndexOf(": "))] = h.Substring(h.IndexOf(": ") + 2);
                }
            }
        }
        /// <summary>
        /// hybi-00 answer key: each key's digits are divided by its count of spaces and written as
        /// 4 big-endian bytes, followed by the 8 body bytes, all hashed with MD5 into 16 bytes.
        /// Example: key "1 2 3" has digits 123 and 2 spaces, giving 61, bytes 00 00 00 3D.
        /// </summary>
        private static byte[] getResponseSecurityKey76(string secKey1, string secKey2, byte[] secKey3) {
            string t = Regex.Replace(secKey1, m_SecurityKeyRegex, string.Empty);
            string t1 = Regex.Replace(secKey2, m_SecurityKeyRegex, string.Empty);
            long l1 = long.Parse(t);
            long l2 = long.Parse(t1);
            int c1 = secKey1.Count(c => c == ' ');
            int c2 = secKey2.Count(c => c == ' ');
            int k1 = (int)(l1 / c1);
            int k2 = (int)(l2 / c2);
            byte[] b1 = BitConverter.GetBytes(k1).Reverse().ToArray();
            byte[] b2 = BitConverter.GetBytes(k2).Reverse().ToArray();
            byte[] b4 = new byte[b1.Length + b2.Length + secKey3.Length];
            Array.Copy(b1, 0, b4, 0, b1.Length);
            Array.Copy(b2, 0, b4, b1.Length, b2.Length);
            Array.Copy(secKey3, 0, b4, b1.Length + b2.Length, secKey3.Length);
            return MD5.Create().ComputeHash(b4);
        }
        /// <summary>
        /// Order matters: the hybi-00 pair is tested first, and the colon in "Sec-WebSocket-Key:"
        /// keeps Key1 and Key2 from matching the later tests. A version other than 7 or 13, such as
        /// 8, gives wspNone.
        /// </summary>
        private static ProtocolType checkProtocol(byte[] data) {
            string txt = Encoding.ASCII.GetString(data);
            if (txt.IndexOf("Sec-WebSocket-Key1") > -1 && txt.IndexOf("Sec-WebSocket-Key2") > -1) {
                return ProtocolType.wspHybi00;
            }
            if (txt.IndexOf("Sec-WebSocket-Key:") > -1 && txt.IndexOf("Sec-WebSocket-Version: 7") > -1) {
                return ProtocolType.wspHybi07;
            }
            if (txt.IndexOf("Sec-WebSocket-Key:") > -1 && txt.IndexOf("Sec-WebSocket-Version: 13") > -1) {
                return ProtocolType.wspRFC6455;
            }

            return ProtocolType.wspNone;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Wraps the command's WebSocket form between a leading 0 and a trailing 0xFF; an exception
        /// is logged and gives null.
        /// </summary>
        public static byte[] BuildCommand(IGCommand com) {
            try {
                byte[] b = com.Build(GProtocolType.WebSocket);
                byte[] p = new byte[b.Length + 2];
                Array.Copy(b, 0, p, 1, b.Length);
                p[0] = 0;
                p[p.Length - 1] = 0xFF;
                return p;
            }
            catch (Exception e) {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Same framing for raw bytes: 3 bytes become 5, namely 0, the data, 255.
        /// </summary>
        public static byte[] BuildPacket(byte[] data) {
            try {
                byte[] p = new byte[data.Length + 2];
                Array.Copy(data, 0, p, 1, data.Length);
                p[0] = 0;
                p[p.Length - 1] = 255;
                return p;
            }
            catch (Exception e) {
                GError.AddError(GUtils.GetCurrentMethodName() + " " + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Checks for four hex digits at the start and the value marker at index 16; data must hold
        /// at least 17 bytes or the indexing throws.
        /// </summary>
        public static bool IsWebSocketProtocolData(byte[] data) {
            return Uri.IsHexDigit((char)data[0]) && Uri.IsHexDigit((char)data[1]) && Uri.IsHexDigit((char)data[2]) && Uri.IsHexDigit((char)data[3]) && data[16] == COM_BYTE_VALUE;
        }
        /// <summary>
        /// Returns the text before the first value marker and cuts that text and the marker from
        /// value, so "a&lt;marker&gt;b" returns "a" and leaves "b". Without a marker, the whole
        /// string is returned and value stays unchanged, so a loop must stop on that.
        /// </summary>
        public static string GetNextValue(ref string value) {
            string ret = value;
            if (ret.IndexOf(COM_CHAR_VALUE, StringComparison.Ordinal) > -1) {
                ret = ret.Substring(0, ret.IndexOf(COM_CHAR_VALUE, StringComparison.Ordinal));
                value = value.Substring(value.IndexOf(COM_CHAR_VALUE, StringComparison.Ordinal) + 1);
            }
            return ret;
        }
        /// <summary>
        /// Byte arrays are decoded as UTF-8, bool gives "True" or "False", and numbers and dates
        /// use ToString with the current culture; any other type falls back to its own ToString.
        /// </summary>
        public static string BuildValue(object value) {
            if (value is string) return (string)value;
            if (value is int) return ((int)value).ToString();
            if (value is bool) return ((bool)value).ToString();
            if (value is float) return ((float)value).ToString();
            if (value is short) return ((short)value).ToString();
            if (value is byte) return ((byte)value).ToString();
            if (value is uint) return ((uint)value).ToString();
            if (value is ushort) return ((ushort)value).ToString();
            if (value is long) return ((long)value).ToString();
            if (value is ulong) return ((ulong)value).ToString();
            if (value is double) return ((double)value).ToString();
            if (value is byte[]) return Encoding.UTF8.GetString((byte[])value);
            if (value is DateTime) return ((DateTime)value).ToString();
            return value.ToString();
        }
        /// <summary>
        /// Escapes the three marker characters so a value cannot end or split its command.
        /// </summary>
        public static string EncodeValue(string value) {
            string txt = value;
            if (txt.IndexOf(COM_CHAR_FIRST) > -1) txt = txt.Replace(COM_CHAR_FIRST, COM_CHAR_FIRST_REPLACE);
            if (txt.IndexOf(COM_CHAR_VALUE) > -1) txt = txt.Replace(COM_CHAR_VALUE, COM_CHAR_VALUE_REPLACE);
            if (txt.IndexOf(COM_CHAR_END) > -1) txt = txt.Replace(COM_CHAR_END, COM_CHAR_END_REPLACE);
            return txt;
        }
        public static string DecodeValue(string value) {
            string txt = value;
            if (txt.IndexOf(COM_CHAR_FIRST_REPLACE) > -1) txt = txt.Replace(COM_CHAR_FIRST_REPLACE, COM_CHAR_FIRST);
            if (txt.IndexOf(COM_CHAR_VALUE_REPLACE) > -1) txt = txt.Replace(COM_CHAR_VALUE_REPLACE, COM_CHAR_VALUE);
            if (txt.IndexOf(COM_CHAR_END_REPLACE) > -1) txt = txt.Replace(COM_CHAR_END_REPLACE, COM_CHAR_END);
            return txt;
        }
        /// <summary>
        /// Index of the 0 byte that precedes the first start marker, or -1.
        /// </summary>
        private static int GetFirstIndex(byte[] data) {
            for (int i = 0; i < data.Length - 1; i++) {
                if (data[i] == 0 && data[i + 1] == COM_BYTE_FIRST) {
                    return i;
                }
            }
            return -1;
        }
        private static int GetLastIndex(byte[] data) {
            return GetLastIndex(data, 0);
        }
        /// <summary>
        /// Index of the first end or value marker at or after start that is followed by 255, or -1;
        /// the command's last byte is the one before it.
        /// </summary>
        private static int GetLastIndex(byte[] data, int start) {
            for (int i = start; i < data.Length - 1; i++) {
                if (data[i + 1] == 255 && (data[i] == COM_BYTE_END || data[i] == COM_BYTE_VALUE)) {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// hybi-07 and RFC 6455 clients send each text as a frame: FIN and opcode, the masked length
        /// (7 bits, or 126 and 2 bytes, or 127 and 8 bytes), a 4-byte key, then the payload. The
        /// first whole frame is replaced by its unmasked payload between 0 and 255, the form that
        /// hybi-00 clients send; false while the frame is not whole yet.
        /// </summary>
        private static bool unmask(ref byte[] data) {
            if (data.Length < 2) return false;
            long len = data[1] & 0x7F;
            int pos = 2;
            if (len == 126) {
                if (data.Length < 4) return false;
                len = data[2] * 256 + data[3];
                pos = 4;
            }
            else if (len == 127) {
                if (data.Length < 10) return false;
                len = 0;
                for (int i = 2; i < 10; i++) len = len * 256 + data[i];
                pos = 10;
            }
            // When the mask bit is set, the 4-byte key sits right after the length field, and pos
            // then moves past it.
            int key = (data[1] & 0x80) != 0 ? pos : -1;
            if (key > -1) pos += 4;
            if (data.Length - pos < len) return false;
            // The two extra bytes hold the leading 0, left from allocation, and the closing 255 in
            // place of the header. Example: 81 85, a 4-byte key and 5 payload bytes give 0, the 5
            // unmasked bytes, 255.
            byte[] p = new byte[data.Length - pos + 2];
            for (int i = 0; i < len; i++) {
                p[i + 1] = (byte)(key > -1 ? data[pos + i] ^ data[key + i % 4] : data[pos + i]);
            }
            p[len + 1] = 255;
            // Bytes after the frame, such as the next frame, follow the 255 unchanged for a later
            // call.
            Array.Copy(data, pos + len, p, len + 2, data.Length - pos - len);
            data = p;
            return true;
        }
        /// <summary>
        /// Before login, the buffer is taken as a handshake: a recognised one is answered, Logined
        /// is set and the buffer is cleared, and false is returned in every case. An unrecognised
        /// request stays buffered. After login, one command is cut out per call, and true means com
        /// holds it.
        /// </summary>
        public static bool GetCommand(IGConnection client, ref byte[] data, out byte[] com, bool logined) {
            com = null;
            if (logined) {
                // A first byte with the high bit set marks the start of a frame, which is unmasked
                // first; hybi-00 data starts with 0 and is used as it is. An incomplete frame
                // returns false and waits for more data.
                if (data.Length > 0 && (data[0] & 0x80) != 0 && !unmask(ref data)) {
                    return false;
                }
                int i1 = GetFirstIndex(data);
                // The end is searched from just after the start marker, so one marker byte cannot
                // serve as both start and end.
                int i2 = i1 > -1 ? GetLastIndex(data, i1 + 2) : -1;

                if (i1 > -1 && i2 > -1) {
                    // Example: 0, FIRST, 'A', END, 255 gives i1 = 0 and i2 = 3, so com is the
                    // single byte 'A' and the buffer becomes empty. Bytes before i1 are dropped.
                    byte[] c = new byte[i2 - i1 - 2];
                    Array.Copy(data, i1 + 2, c, 0, c.Length);
                    com = c;
                    if (i2 < data.Length - 2) {
                        c = new byte[data.Length - i2 - 2];
                        Array.Copy(data, i2 + 2, c, 0, c.Length);
                        data = c;
                        return true;
                    }
                    data = new byte[0];
                    return true;
                }
            }
            else if (checkProtocol(data) == ProtocolType.wspHybi00) {
                client.SendData(BuildHandShakeAnswer00(data));
                client.Logined = true;
                data = new byte[0];
            }
            else if (checkProtocol(data) == ProtocolType.wspHybi07) {
                client.SendData(BuildHandShakeAnswer07(data));
                client.Logined = true;
                data = new byte[0];
            }
            else if (checkProtocol(data) == ProtocolType.wspRFC6455) {
                client.SendData(BuildHandShakeAnswer13(data));
                client.Logined = true;
                data = new byte[0];
            }
            return false;
        }

        /// <summary>
        /// The answer carries Sec-WebSocket-Accept, the Base64 of the SHA-1 of the client key plus
        /// the fixed GUID; without the key it logs and returns null.
        /// </summary>
        public static byte[] BuildHandShakeAnswer07(byte[] data) {
            GTDictionary<string, string> hd = new GTDictionary<string, string>();
            string sz = Encoding.ASCII.GetString(data);
            getHeaders(sz, ref hd);
            string szSecKey7 = "";
            if (hd.ContainsKey("Sec-WebSocket-Key")) {
                szSecKey7 = hd["Sec-WebSocket-Key"];
            }
            else {
                GError.AddError("Sec-WebSocket-Key not found");
                return null;
            }
            string szCombainedKey = szSecKey7 + m_Magic;
            byte[] hash = SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(szCombainedKey));
            string szHash = Convert.ToBase64String(hash);

            string szTmp = "HTTP/1.1 101 Switching Protocols\r\n";
            szTmp += "Upgrade: WebSocket\r\n";
            szTmp += "Connection: Upgrade\r\n";
            szTmp += "Sec-WebSocket-Accept: " + szHash + "\r\n";
            string szProt = "";
            if (hd.ContainsKey("Sec-WebSocket-Protocol")) {
                szProt = hd["Sec-WebSocket-Protocol"];
            }
            // A subprotocol is answered only when the client asked for one; a hybi-07 client fails
            // the connection on any other.
            if (szProt != "")
                szTmp += "Sec-WebSocket-Protocol: " + szProt.Trim(' ') + "\r\n";
            szTmp += "\r\n";

            byte[] answerBytes = Encoding.ASCII.GetBytes(szTmp);
            return answerBytes;
        }

        /// <summary>
        /// Builds an unmasked frame with FIN set, so opcode 1 gives first byte 0x81. Lengths below
        /// 126 fit in byte 1. Lengths up to 65535 follow 126 as two big-endian bytes, so 300
        /// becomes 1, 44. Larger lengths follow 127 as eight big-endian bytes filled from the end,
        /// with unused high bytes left 0.
        /// </summary>
        public static byte[] BuildPacket13(int opCode, byte[] data) {
            byte[] packet;
            if (data.Length < 126) {
                packet = new byte[2 + (data.Length)];
                packet[1] = (byte)(data.Length);
            }
            else if (data.Length < 65536) {
                packet = new byte[4 + (data.Length)];
                packet[1] = 126;
                packet[2] = (byte)(data.Length / 256);
                packet[3] = (byte)(data.Length % 256);
            }
            else {
                packet = new byte[10 + (data.Length)];
                packet[1] = 127;

                int left = data.Length;
                int unit = 256;

                for (int i = 9; i > 1; i--) {
                    packet[i] = (byte)(left % unit);
                    left = left / unit;

                    if (left == 0)
                        break;
                }
            }

            packet[0] = (byte)(opCode | 0x80);
            if (data.Length > 0)
                Buffer.BlockCopy(data, 0, packet, packet.Length - data.Length, data.Length);


            return packet;
        }

        /// <summary>
        /// Same accept computation as BuildHandShakeAnswer07, but with lower-case "websocket" and
        /// no subprotocol line.
        /// </summary>
        public static byte[] BuildHandShakeAnswer13(byte[] data) {
            GTDictionary<string, string> hd = new GTDictionary<string, string>();
            string sz = Encoding.ASCII.GetString(data);
            getHeaders(sz, ref hd);
            string szSecKey7 = "";
            if (hd.ContainsKey("Sec-WebSocket-Key")) {
                szSecKey7 = hd["Sec-WebSocket-Key"];
            }
            else {
                GError.AddError("Sec-WebSocket-Key not found");
                return null;
            }
            string szCombainedKey = szSecKey7 + m_Magic;
            byte[] hash = SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(szCombainedKey));
            string szHash = Convert.ToBase64String(hash);

            string szTmp = "HTTP/1.1 101 Switching Protocols\r\n";
            szTmp += "Upgrade: websocket\r\n";
            szTmp += "Connection: Upgrade\r\n";
            szTmp += "Sec-WebSocket-Accept: " + szHash + "\r\n";
            szTmp += "\r\n";

            byte[] answerBytes = Encoding.ASCII.GetBytes(szTmp);
            return answerBytes;
        }

        public static byte[] BuildHandShakeAnswer00(byte[] data) {
            GTDictionary<string, string> hd = new GTDictionary<string, string>();
            string sz = Encoding.ASCII.GetString(data);
            string szQ = sz.Substring(sz.IndexOf("GET ") + 4);
            szQ = szQ.Substring(0, szQ.IndexOf(" "));
            getHeaders(sz, ref hd);
            string szSecKey1 = "";
            if (hd.ContainsKey("Sec-WebSocket-Key1")) {
                szSecKey1 = hd["Sec-WebSocket-Key1"];
            }
            else {
                GError.AddError("Sec-WebSocket-Key1 not found");
                return null;
            }
            string szSecKey2 = "";
            if (hd.ContainsKey("Sec-WebSocket-Key2")) {
                szSecKey2 = hd["Sec-WebSocket-Key2"];
            }
            else {
                GError.AddError("Sec-WebSocket-Key2 not found");
                return null;
            }
            string sz2 = sz.Substring(sz.IndexOf("\r\n\r\n") + 4, 8);
            byte[] szSecKey3 = new byte[8];
            // ASCII decoding gives one character per byte, so the string index of the blank line
            // is also its byte index in data.
            Array.Copy(data, sz.IndexOf("\r\n\r\n") + 4, szSecKey3, 0, 8);

            byte[] result = getResponseSecurityKey76(szSecKey1, szSecKey2, szSecKey3);

            string szTmp = "HTTP/1.1 101 WebSocket Protocol Handshake\r\n";
            szTmp += "Upgrade: WebSocket\r\n";
            szTmp += "Connection: Upgrade\r\n";
            szTmp += "Sec-WebSocket-Origin: " + hd["Origin"] + "\r\n";

            string origin = "ws://" + hd["Host"] + szQ;
            szTmp += "Sec-WebSocket-Location: " + origin + "\r\n";
            string szProt = "";
            if (hd.ContainsKey("Sec-WebSocket-Protocol")) {
                szProt = hd["Sec-WebSocket-Protocol"];
            }
            else {
                szProt = "*";
            }
            szTmp += "Sec-WebSocket-Protocol: " + szProt.Trim(' ') + "\r\n";
            szTmp += "\r\n";

            // szTmp is ASCII, so its length equals its byte count and the MD5 bytes start right
            // after the headers.
            byte[] answerBytes = new byte[szTmp.Length + 16];
            Array.Copy(Encoding.ASCII.GetBytes(szTmp), 0, answerBytes, 0, szTmp.Length);
            Array.Copy(result, 0, answerBytes, szTmp.Length, 16);

            return answerBytes;
        }
        #endregion

    }
}
