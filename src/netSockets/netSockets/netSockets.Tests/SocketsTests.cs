/*
 * Exercises the Sockets wrapper against real loopback listeners: each test starts a TcpListener on
 * a free port, drives Socket_Open, Socket_Send, Socket_Receive or Socket_Load_MARC_File, and
 * checks the bytes the peer saw or the text and result code returned. A peer runs on a task or
 * thread when it must answer while the call under test is still running. Otherwise connections
 * stay queued and are drained afterwards by Accepted. Text is expected in code page 1252, so é
 * travels as the single byte 0xE9.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace netSockets.Tests
{
    public class SocketsTests
    {
        /// <summary>
        /// xUnit builds a new test class object for each test, so this instance carries nothing
        /// from one test to the next.
        /// </summary>
        private readonly Sockets sockets = new Sockets();

        private static TcpListener Listen()
        {
            // Port 0 lets the system pick a free port, which Port reads back.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        private static int Port(TcpListener listener)
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static int ClosedPort()
        {
            TcpListener listener = Listen();
            int port = Port(listener);
            // Stopping the listener leaves a port where nothing listens, which the tests use to
            // make a connect fail.
            listener.Stop();
            return port;
        }

        // Accepts a connection that is already made and reads all it sent
        private static byte[] Accepted(TcpListener listener)
        {
            // Pending must already be true, so call this only after the client has connected.
            // CopyTo reads until the client closes, so the client must be closed first or this
            // blocks.
            Assert.True(listener.Pending());
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                MemoryStream received = new MemoryStream();
                peer.GetStream().CopyTo(received);
                return received.ToArray();
            }
        }

        [Fact]
        public void Open_ConnectsWithTimeouts_OrNullWhenNothingListens()
        {
            TcpListener listener = Listen();
            TcpClient s = sockets.Socket_Open("127.0.0.1", Port(listener), 5);

            Assert.True(s.Connected);
            // The timeout argument is in seconds: 5 becomes 5000 milliseconds for both receive and
            // send.
            Assert.Equal(5000, s.ReceiveTimeout);
            Assert.Equal(5000, s.SendTimeout);
            sockets.Socket_Close(s);
            listener.Stop();

            Assert.Null(sockets.Socket_Open("127.0.0.1", ClosedPort(), 5));
        }

        [Fact]
        public void Send_WritesText1252()
        {
            TcpListener listener = Listen();
            object s = sockets.Socket_Open("127.0.0.1", Port(listener), 5);

            Assert.True(sockets.Socket_Send(s, "café"));
            sockets.Socket_Close(s);

            // c, a, f and é each arrive as one byte; UTF-8 would have sent é as two bytes.
            Assert.Equal(new byte[] { 0x63, 0x61, 0x66, 0xE9 }, Accepted(listener));
            listener.Stop();
        }

        [Fact]
        public async Task SendWithReceipt_ReturnsReplyWithoutNuls()
        {
            TcpListener listener = Listen();
            Task<byte[]> peer = Task.Run(() =>
            {
                using (TcpClient c = listener.AcceptTcpClient())
                {
                    byte[] request = new byte[4];
                    int read = c.GetStream().Read(request, 0, request.Length);
                    // The reply is 5000 bytes: a leading NUL, then 'o' bytes, with the last byte
                    // set to 0xE9 on the next line, leaving 4998 'o' and the é.
                    byte[] answer = Encoding.ASCII.GetBytes("\0" + new string('o', 4999));
                    answer[4999] = 0xE9;
                    c.GetStream().Write(answer);
                    // A single Read may return fewer than four bytes, so only the bytes actually
                    // read are returned.
                    return request[..read];
                }
            });
            TcpClient s = sockets.Socket_Open("127.0.0.1", Port(listener), 5);

            Assert.True(sockets.Socket_Send(s, "ping", true, out string reply));
            sockets.Socket_Close(s);

            Assert.Equal(new string('o', 4998) + "é", reply);
            Assert.Equal(Encoding.ASCII.GetBytes("ping"), await peer);
            listener.Stop();
        }

        [Fact]
        public async Task Receive_ReadsTrimmedTextUntilPeerCloses()
        {
            TcpListener listener = Listen();
            Task peer = Task.Run(() =>
            {
                using (TcpClient c = listener.AcceptTcpClient())
                {
                    // These are the 1252 bytes of Grüße with a space on each side, followed by
                    // 5000 'o' and a NUL. Disposing c closes the connection, which ends the
                    // receive.
                    c.GetStream().Write(new byte[] { 0x20, 0x47, 0x72, 0xFC, 0xDF, 0x65, 0x20 });
                    c.GetStream().Write(Encoding.ASCII.GetBytes(new string('o', 5000) + "\0"));
                }
            });
            TcpClient s = sockets.Socket_Open("127.0.0.1", Port(listener), 5);

            Assert.True(sockets.Socket_Receive(s, out string text));
            sockets.Socket_Close(s);

            // The leading space and the NUL are gone, the space after Grüße stays, and a line
            // break is appended.
            Assert.Equal("Grüße " + new string('o', 5000) + Environment.NewLine, text);
            await peer;
            listener.Stop();
        }

        [Fact]
        public void LoadMarcFile_SendsEachRecordOnItsOwnConnection()
        {
            // Each record ends with char 29, and char 30 is plain data before it. The first record
            // passes 5000 bytes.
            string first = "00001 Málaga " + new string('a', 5000) + (char)30 + (char)29;
            string second = "00002 Zürich" + (char)30 + (char)29;
            string file = Path.GetTempFileName();
            Encoding cp1252 = Encoding.GetEncoding(1252);
            File.WriteAllText(file, first + second, cp1252);
            TcpListener listener = Listen();

            // A result of 1 means every record was sent. Both connections stay queued until
            // Accepted takes them in order.
            Assert.Equal(1, sockets.Socket_Load_MARC_File("127.0.0.1", Port(listener), 5, file));

            Assert.Equal(cp1252.GetBytes(first), Accepted(listener));
            Assert.Equal(cp1252.GetBytes(second), Accepted(listener));
            listener.Stop();
            File.Delete(file);
        }

        [Fact]
        public void LoadMarcFile_EndsWhenTheServerStopsAfterTheFirstRecord()
        {
            // The first record outgrows the socket buffers, so it is sent only after the server stops
            string first = new string('a', 5000000) + (char)29;
            // With one record the load succeeds with 1. With a second record, its connect reaches
            // the stopped listener and the whole load returns -1.
            foreach ((string records, int result) in new[] { (first, 1), (first + "00002" + (char)29, -1) })
            {
                string file = Path.GetTempFileName();
                File.WriteAllText(file, records, Encoding.GetEncoding(1252));
                TcpListener listener = Listen();
                listener.Server.ReceiveBufferSize = 1024;
                Thread peer = new Thread(() =>
                {
                    using (TcpClient c = listener.AcceptTcpClient())
                    {
                        // The listener stops before draining starts, so no second connection can
                        // be accepted. Draining then lets the first send finish.
                        listener.Stop();
                        c.GetStream().CopyTo(Stream.Null);
                    }
                });
                peer.Start();

                Assert.Equal(result, sockets.Socket_Load_MARC_File("127.0.0.1", Port(listener), 5, file));
                // Waits for the drain to end before the file is deleted and the next case starts.
                peer.Join();
                File.Delete(file);
            }
        }

        [Fact]
        public void LoadMarcFile_ReturnsMinusOneForEmptyAddressMissingFileOrNoServer()
        {
            string file = Path.GetTempFileName();
            TcpListener listener = Listen();

            // The temp file exists but is empty, and the other arguments are valid, so the empty
            // address is what makes the load fail.
            Assert.Equal(-1, sockets.Socket_Load_MARC_File("", Port(listener), 5, file));
            Assert.Equal(-1, sockets.Socket_Load_MARC_File("127.0.0.1", Port(listener), 5, file + ".missing"));
            Assert.Equal(-1, sockets.Socket_Load_MARC_File("127.0.0.1", ClosedPort(), 5, file));
            listener.Stop();
            File.Delete(file);
        }
    }
}
