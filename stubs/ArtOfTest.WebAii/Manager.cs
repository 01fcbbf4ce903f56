// Stand-in for the WebAii 1.1 framework library (ArtOfTest.WebAii), which no registry serves:
// only the members CnxTester calls. The Manager starts Internet Explorer (on this machine the
// stand-in browser, stubs/iexplore.c) pointed at its own server, and keeps each browser that
// connects.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using ArtOfTest.WebAii.EventsArgs;
using ArtOfTest.WebAii.Messaging.Process;

namespace ArtOfTest.WebAii.Core
{
    public enum BrowserType
    {
        InternetExplorer,
    }

    public class Settings
    {
    }

    public class Manager
    {
        readonly BrowserRemoted _server = new BrowserRemoted(10 * 1000);

        public Manager(bool startServers)
        {
            Browsers = new List<Browser>();
        }

        public List<Browser> Browsers { get; private set; }

        public void Start()
        {
            _server.ClientConnected += (sender, e) => { lock (Browsers) Browsers.Add(new Browser(e.Connection)); };
            _server.Start();
        }

        /// <summary>
        /// Returns once the browser process is started; it joins Browsers when it connects.
        /// </summary>
        public void LaunchNewBrowser(BrowserType type)
        {
            ProcessStartInfo info = new ProcessStartInfo("iexplore.exe", "about:blank");
            info.UseShellExecute = false;
            info.EnvironmentVariables["RemoteUrl"] = _server.RemotedUrl;
            Process.Start(info);
        }
    }

    public class Browser
    {
        readonly TcpClient _connection;

        internal Browser(TcpClient connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// The browser ends when its connection closes; this returns once it has let go of it.
        /// </summary>
        public void Close()
        {
            _connection.Client.Shutdown(SocketShutdown.Send);
            _connection.GetStream().Read(new byte[1], 0, 1);
            _connection.Close();
        }
    }
}
