/*
 * Checks the WebSocket protocol class against a fake server-side connection that records what is
 * sent to it. One test puts the same command in one buffer twice, first as the server's own frame
 * and then as a masked client text frame, and expects GetCommand to cut each off the front and
 * decode it. Another sends handshakes for version 13, version 7, the key1/key2 form and an
 * incomplete request, and inspects each reply. The last checks the three payload-length forms of a
 * built frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace GServer.Tests
{
    public class WebSocketTests
    {
        /// <summary>
        /// The server's side of one WebSocket link, as a server hands it to GetCommand.
        /// </summary>
        class Connection : IGConnection
        {
            /// <summary>
            /// SendData and SendCommand append here so tests can read the handshake reply; the
            /// other send methods discard their data.
            /// </summary>
            public readonly List<byte[]> Sent = new List<byte[]>();
            public object User { get; set; }
            public object Tag { get; set; }
            public UIN ID { get; set; }
            public UIN UserID { get; set; }
            public UIN ObjectID { get; set; }
            public bool Logined { get; set; }
            public int ConnectTick { get; set; }
            public string Name { get; set; }
            public int Status { get; set; }
            public int Level { get; set; }
            public string PeerIP { get { return "127.0.0.1"; } }
            public int PeerPort { get { return 0; } }
            public string RemoteIP { get { return "127.0.0.1"; } }
            public int RemotePort { get { return 0; } }
            public GClientType ClientType { get { return GClientType.ClientWebSocket; } }
            public void Close() { }
            public void SendCommand(IGCommand com, params object[] parameters) { SendData(GWebSocketProtocol.BuildCommand(com)); }
            public void SendData(byte[] data, params object[] parameters) { Sent.Add(data); }
            public void SendPacket(GCommandPacket p) { }
            public void SendPacket() { }
            public void AddPacket(IGCommand com, params object[] parameters) { }
        }

        /// <summary>
        /// Runs once for each command type that Sample.CommandTypes supplies.
        /// </summary>
        [Theory]
        [MemberData(nameof(Sample.CommandTypes), MemberType = typeof(Sample))]
        public void TextCommandsAreCutOutAndDecoded(Type type)
        {
            IGCommand com = Sample.Fill(type);
            byte[] frame = GWebSocketProtocol.BuildCommand(com);
            // The same command as a masked text frame, as hybi-07 and RFC 6455 clients send it.
            byte[] payload = com.Build(GProtocolType.WebSocket);
            // Opcode 1 builds a text frame; OR-ing 0x80 into the second byte then sets its mask
            // bit.
            byte[] plain = GWebSocketProtocol.BuildPacket13(1, payload);
            plain[1] |= 0x80;
            byte[] key = { 0x37, 0xFA, 0x21, 0x3D };
            // The header bytes (everything before the payload) are kept, the 4-byte key follows,
            // and payload byte i is XOR-ed with key[i % 4]; for example byte 5 uses key[1].
            byte[] masked = plain.Take(plain.Length - payload.Length).Concat(key).Concat(payload.Select((b, i) => (byte)(b ^ key[i % 4]))).ToArray();
            // The server-built frame comes first and the masked one second, so each of the two
            // GetCommand calls must consume exactly one frame.
            byte[] data = frame.Concat(masked).ToArray();
            // Logined starts true, marking the link as past the handshake.
            Connection connection = new Connection { Logined = true };
            for (int i = 0; i < 2; i++)
            {
                byte[] text;
                // Each successful call removes the frame it decoded from data through the ref
                // parameter, which is why data is empty after the loop.
                Assert.True(GWebSocketProtocol.GetCommand(connection, ref data, out text, true));
                Sample.SameFields(com, Sample.Decode(type, text), false, true);
            }
            Assert.Empty(data);
        }

        /// <summary>
        /// Feeds a request, plus optional trailing bytes, to a fresh connection. A handshake never
        /// yields a command. Success shows as Logined being set and exactly one reply sent,
        /// returned as ASCII text; failure means nothing was sent, and null is returned.
        /// </summary>
        static string handshake(string request, byte[] tail = null)
        {
            Connection connection = new Connection();
            byte[] data = Encoding.ASCII.GetBytes(request).Concat(tail ?? new byte[0]).ToArray();
            byte[] com;
            Assert.False(GWebSocketProtocol.GetCommand(connection, ref data, out com, false));
            Assert.Null(com);
            if (!connection.Logined)
            {
                Assert.Empty(connection.Sent);
                return null;
            }
            return Encoding.ASCII.GetString(Assert.Single(connection.Sent));
        }

        [Fact]
        public void HandshakeIsAnsweredForEachVersion()
        {
            // Version 13 must answer with status 101 and an Accept header derived from the request
            // key.
            string rfc6455 = handshake("GET /chat HTTP/1.1\r\nHost: server.example.com\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 101 Switching Protocols\r\n", rfc6455);
            Assert.Contains("\r\nSec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n", rfc6455);

            // Version 7 gets the same Accept value but no Protocol header.
            string hybi07 = handshake("GET /chat HTTP/1.1\r\nHost: server.example.com\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 7\r\n\r\n");
            Assert.Contains("\r\nSec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n", hybi07);
            Assert.DoesNotContain("Sec-WebSocket-Protocol", hybi07);

            // The key1/key2 form carries 8 body bytes after the headers. The reply must echo a
            // Location built from Host and path, echo the Protocol, and end with a 16-byte answer
            // after the blank line.
            string hybi00 = handshake("GET /demo HTTP/1.1\r\nHost: example.com\r\nConnection: Upgrade\r\n" +
                "Sec-WebSocket-Key2: 12998 5 Y3 1  .P00\r\nUpgrade: WebSocket\r\nSec-WebSocket-Key1: 4 @1  46546xW%0l 1 5\r\n" +
                "Sec-WebSocket-Protocol: sample\r\nOrigin: http://example.com\r\n\r\n", Encoding.ASCII.GetBytes("^n:ds[4U"));
            Assert.Contains("\r\nSec-WebSocket-Location: ws://example.com/demo\r\n", hybi00);
            Assert.Contains("\r\nSec-WebSocket-Protocol: sample\r\n", hybi00);
            Assert.EndsWith("\r\n\r\n8jKS'y:G*Co,Wxa-", hybi00);

            // A request lacking the Connection and key headers gets no reply and leaves the link
            // not logged in.
            Assert.Null(handshake("GET /chat HTTP/1.1\r\nHost: server.example.com\r\nUpgrade: websocket\r\n\r\n"));
        }

        [Fact]
        public void Rfc6455FramesUseTheThreeLengthForms()
        {
            // A payload under 126 bytes stores its length in the second byte: 0x81 is FIN plus
            // opcode 1, and the header is 2 bytes, so 2 + 5 = 7.
            byte[] small = GWebSocketProtocol.BuildPacket13(1, new byte[5]);
            Assert.Equal(new byte[] { 0x81, 5 }, small.Take(2));
            Assert.Equal(7, small.Length);

            // 200 needs marker 126 and then a 16-bit big-endian length, 0x00C8 as bytes 0, 200, so
            // the total is 4 + 200 = 204.
            byte[] medium = GWebSocketProtocol.BuildPacket13(1, Enumerable.Repeat((byte)7, 200).ToArray());
            Assert.Equal(new byte[] { 0x81, 126, 0, 200 }, medium.Take(4));
            Assert.Equal(204, medium.Length);
            Assert.Equal(7, medium[4]);

            // 70000 is 0x11170, above 65535, so marker 127 is followed by a 64-bit big-endian
            // length ending 0x01, 0x11, 0x70. The header is 10 bytes, and 0x82 marks opcode 2.
            byte[] large = GWebSocketProtocol.BuildPacket13(2, new byte[70000]);
            Assert.Equal(new byte[] { 0x82, 127, 0, 0, 0, 0, 0, 1, 0x11, 0x70 }, large.Take(10));
            Assert.Equal(70010, large.Length);
        }
    }
}
