// Stand-in for the drivers in the remote session, which are outside this project. Each one sits at
// the session end of a manager's virtual channel: it connects to the pipe the host names, reports
// its status, and answers the managers' XML messages from the data it was given. Messages are
// framed by their length as a four-byte little-endian integer, as the managers frame them. A
// message that is not well-formed XML ends the driver's connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SessionDrivers
{
    public abstract class SessionDriver
    {
        readonly string statusElement;
        readonly object writeLock = new object();
        readonly List<string> received = new List<string>();
        NamedPipeClientStream pipe;

        protected SessionDriver(string statusElement)
        {
            this.statusElement = statusElement;
        }

        /// <summary>
        /// The status reported on connecting; the managers turn active on "Ready" only.
        /// </summary>
        public string Status { get; set; } = "Ready";

        /// <summary>
        /// The root names of the messages received so far, oldest first.
        /// </summary>
        public IList<string> Received
        {
            get { lock (received) return received.ToArray(); }
        }

        /// <summary>
        /// Connects to the manager's pipe in the background and starts answering.
        /// </summary>
        public void Connect(string pipeName)
        {
            new Thread(() => Run(pipeName)) { IsBackground = true, Name = GetType().Name }.Start();
        }

        public void Disconnect()
        {
            Interlocked.Exchange(ref pipe, null)?.Dispose();
        }

        public void Send(string xml)
        {
            byte[] data = Encoding.UTF8.GetBytes(xml);
            lock (writeLock)
            {
                NamedPipeClientStream channel = pipe;
                if (channel == null)
                    return;
                channel.Write(BitConverter.GetBytes(data.Length), 0, 4);
                channel.Write(data, 0, data.Length);
                channel.Flush();
            }
        }

        protected abstract void Answer(XElement message);

        void Run(string pipeName)
        {
            var channel = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            try
            {
                channel.Connect(10000);
                pipe = channel;
                Send(new XElement(statusElement, Status).ToString());
                var header = new byte[4];
                while (ReadFully(channel, header))
                {
                    var data = new byte[BitConverter.ToInt32(header, 0)];
                    if (!ReadFully(channel, data))
                        break;
                    XElement message = XElement.Parse(Encoding.UTF8.GetString(data));
                    lock (received)
                        received.Add(message.Name.LocalName);
                    Answer(message);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is TimeoutException || e is System.Xml.XmlException)
            {
            }
            Disconnect();
        }

        static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                    return false;
                read += n;
            }
            return true;
        }
    }
}
