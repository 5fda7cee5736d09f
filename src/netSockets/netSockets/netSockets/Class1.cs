/*
 * Exchanges text over TCP connections using the code page 1252 encoding. It can open a connection
 * with timeouts, send text and optionally read a reply, receive text until the peer stops sending,
 * and close the connection. The overloads that take an object cast it to TcpClient and forward to
 * the typed version, so callers holding an untyped handle run the same logic.
 * Socket_Load_MARC_File reads a file in chunks and splits it at each character 29. It sends every
 * record on its own connection, closing and reopening the socket after each send.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Threading;

namespace netSockets
{
    public class Sockets
    {
        // Buffer for reading data
        private const int NET_BUFFER = 4096;

        public Sockets()
        {
            // Registering the code pages provider is required on .NET Core and later so that
            // GetEncoding(1252) can be resolved in the send, receive and load methods.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        // Open Socket
        // return object
        public TcpClient Socket_Open(string sAddress, int lPort, int lTimeout)
        {
            TcpClient socket;

            try
            {
                // The constructor resolves the host and connects synchronously; any failure is
                // caught and turned into a null return, so callers must check for null.
                socket = new TcpClient(sAddress, lPort);
                // Timeouts are given in seconds and converted to milliseconds, e.g. 30 becomes
                // 30000; they apply to each blocking Read or Write on the stream.
                socket.ReceiveTimeout = lTimeout * 1000;
                socket.SendTimeout = lTimeout * 1000;
            }
            catch
            {
                socket = null;
            }

            return socket;
        }

        public bool Socket_Send(object s, string sData)
        {
            return Socket_Send((TcpClient)s, sData);
        }

        // Send text via Network
        public bool Socket_Send(TcpClient s, string sData)
        {
            return Socket_Send(s, sData, false, out _);
        }

        public bool Socket_Send(object s, string sData, bool bool_receipt, out string sValue)
        {
            return Socket_Send((TcpClient)s, sData, bool_receipt, out sValue);
        }

        // Send text via Network
        public bool Socket_Send(TcpClient s, string sData, bool bool_receipt, out string sValue)
        {
            NetworkStream stream;
            int iBytes = 0;
            string SendReceive = "";
            sValue = "";

            // Encoding happens before the try block, so an exception here reaches the caller
            // instead of producing false.
            Byte[] bytes = System.Text.Encoding.GetEncoding(1252).GetBytes(sData);
            try
            {
                stream = s.GetStream();
                stream.Write(bytes, 0, bytes.Length);

                bytes = new Byte[NET_BUFFER];// read buffer of NET_BUFFER bytes
                if (bool_receipt)
                {
                    do
                    {
                        // Read returns 0 only when the remote side stops sending, so the loop
                        // gathers chunks until then; a receive timeout throws and the method
                        // returns false, with sValue holding whatever text was already gathered.
                        iBytes = stream.Read(bytes, 0, bytes.Length);
                        SendReceive = System.Text.Encoding.GetEncoding(1252).GetString(bytes, 0, iBytes);
                        // Remove binary chars
                        SendReceive = SendReceive.Replace(((char)0).ToString(), "");
                        // entire buffer dropped in string
                        sValue += SendReceive;
                        Thread.Sleep(150);// give 150ms for the next packet coming
                    } while (iBytes > 0);// if there are more bytes to read, looping again, otherwise exiting the loop
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        public bool Socket_Receive(object s, out string sValue)
        {
            return Socket_Receive((TcpClient)s, out sValue);
        }

        // Receive text via Network
        public bool Socket_Receive(TcpClient s, out string sValue)
        {
            // GetStream is called outside the try block, so a client that is not connected throws
            // to the caller rather than returning false.
            NetworkStream stream = s.GetStream();
            Byte[] bytes = new Byte[NET_BUFFER];
            int iBytes = 0;
            sValue = "";

            try
            {
                do
                {
                    iBytes = stream.Read(bytes, 0, bytes.Length);
                    sValue += System.Text.Encoding.GetEncoding(1252).GetString(bytes, 0, iBytes);
                } while (iBytes > 0);
                // Null characters become spaces, surrounding whitespace is trimmed and a newline
                // is appended, so "\0ok \0" yields "ok" followed by the newline.
                sValue = sValue.Replace((char)0, ' ').Trim() + Environment.NewLine;
            }
            catch
            {
                return false;
            }

            return true;
        }

        public void Socket_Close(object s)
        {
            Socket_Close((TcpClient)s);
        }

        // Close Socket
        public void Socket_Close(TcpClient s)
        {
            s.Close();
        }

        // Load filename across socket
        public int Socket_Load_MARC_File(string address, int lPort, int lTimeout, string filename)
        {
            // Returns -1 for an empty address, a missing file, a failed open or a send that fails
            // twice, and 1 once the whole file has been read.
            int i = 0;

            // parameters
            if (address.Length == 0)
            {
                return -1;
            }
            if (lPort.ToString().Length == 0)
            {
                return -1;
            }
            if (!File.Exists(filename))
            {
                return -1;
            }

            bool b = false;

            TcpClient s = Socket_Open(address, lPort, lTimeout);
            if (s == null)
            {
                return -1;
            }

            // Prepare data
            string sLine = "";
            StringBuilder sbBuffer = new StringBuilder();
            char[] cbuffer = new char[NET_BUFFER];
            int iBytes = 0;

            // The file is read in chunks of up to NET_BUFFER characters and accumulated in
            // sbBuffer, because a record can straddle two chunks.
            FileStream fsr = new FileStream(filename, FileMode.Open, FileAccess.Read);
            StreamReader sr = new StreamReader(fsr, System.Text.Encoding.GetEncoding(1252));
            while (sr.Peek() > -1)
            {
                // Read chunk
                iBytes = sr.Read(cbuffer, 0, cbuffer.Length);
                sbBuffer.Append(cbuffer, 0, iBytes);

                // Process record
                i = sbBuffer.ToString().IndexOf((char)29);
                // Character 29 ends a record and is kept in the sent text: with buffer "AB\x1DCD",
                // i is 2, "AB\x1D" is sent and "CD" waits for the next chunk.
                while (i > -1)
                {
                    // send record
                    sLine = sbBuffer.ToString().Substring(0, i + 1);
                    try
                    {
                        b = Socket_Send(s, sLine);
                    }
                    catch
                    {
                        return -1;
                    }
                    // A failed send gets one retry on a freshly opened connection; a second
                    // failure aborts with -1.
                    if (b == false)
                    {
                        // socket needs closing
                        if (s != null)
                        {
                            Socket_Close(s);
                        }
                        s = Socket_Open(address, lPort, lTimeout);
                        if (s == null)
                        {
                            return -1;
                        }
                        try
                        {
                            b = Socket_Send(s, sLine);
                        }
                        catch
                        {
                            return -1;
                        }
                        if (b == false)
                        {
                            // Socket error
                            return -1;
                        }
                    }

                    // Each record travels on its own connection: the current one is closed after
                    // the send and a new one is opened for the next record.
                    Socket_Close(s);
                    s = Socket_Open(address, lPort, lTimeout);
                    // Removing exactly the sent length keeps any partial record at the front of
                    // the buffer; text after the last terminator is never sent.
                    sbBuffer.Remove(0, sLine.Length);
                    i = sbBuffer.ToString().IndexOf((char)29);
                }
            }

            sr.Close();
            fsr.Close();

            // Closes the connection opened after the last record, if that open succeeded.
            if (s != null)
            {
                Socket_Close(s);
            }

            fsr.Close();

            return 1;
        }



    }
}
