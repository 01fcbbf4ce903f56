// Stand-in for the WebAii 1.1 framework library (ArtOfTest.WebAii), which no registry serves:
// only the members CnxTester calls. BrowserRemoted is the server a launched browser connects back
// to; the stand-in browser (stubs/iexplore.c) sends its process id as its window handle.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ArtOfTest.WebAii.EventsArgs;

namespace ArtOfTest.WebAii.Messaging.Process
{
    /// <summary>
    /// Listens on a free loopback port from Start until the timeout has passed. A browser that
    /// connects to RemotedUrl sends its window handle as one line, and ClientConnected is raised
    /// with it.
    /// </summary>
    public class BrowserRemoted
    {
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        readonly int _timeout;

        public BrowserRemoted(int timeout)
        {
            _timeout = timeout;
        }

        public event EventHandler<ClientConnectedEventArgs> ClientConnected;

        public string RemotedUrl
        {
            get { return "tcp://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/"; }
        }

        /// <summary>
        /// Returns at once; connections are taken on a background thread.
        /// </summary>
        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        void Listen()
        {
            DateTime end = DateTime.Now.AddMilliseconds(_timeout);
            while (DateTime.Now < end)
            {
                if (!_listener.Pending())
                {
                    // Polling keeps the thread abortable when its domain is unloaded.
                    Thread.Sleep(50);
                    continue;
                }
                TcpClient client = _listener.AcceptTcpClient();
                String hwnd = new StreamReader(client.GetStream()).ReadLine();
                if (ClientConnected != null)
                    ClientConnected(this, new ClientConnectedEventArgs(new IntPtr(Int64.Parse(hwnd)), client));
            }
            _listener.Stop();
        }
    }
}

namespace ArtOfTest.WebAii.EventsArgs
{
    public class ClientConnectedEventArgs : EventArgs
    {
        internal ClientConnectedEventArgs(IntPtr hwnd, TcpClient connection)
        {
            Hwnd = hwnd;
            Connection = connection;
        }

        public IntPtr Hwnd { get; private set; }

        internal TcpClient Connection { get; private set; }
    }
}
