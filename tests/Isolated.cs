using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Core.Mes.Common;

namespace Core.Mes.ServerFrameWork.Tests
{
    /// <summary>
    /// Runs the daemons and the heartbeat, whose loops never end, in an AppDomain of their own;
    /// unloading it ends their threads.
    /// </summary>
    public class Isolated : MarshalByRefObject
    {
        public static T Run<T>(Func<Isolated, T> body)
        {
            AppDomain domain = AppDomain.CreateDomain("daemons", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                return body((Isolated)domain.CreateInstanceAndUnwrap(typeof(Isolated).Assembly.FullName, typeof(Isolated).FullName));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// A service table that notes whether the thread that last listed it runs in the background.
        /// </summary>
        private class ListedFrom : Hashtable
        {
            public bool Background;
            public override ICollection Keys
            {
                get { Background = Thread.CurrentThread.IsBackground; return base.Keys; }
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        }

        /// <summary>
        /// The heartbeat of a server whose own URL is ownUrl against the back end's ServerCommon:
        /// the status it reaches, then, once Normal, after the ServerCommon it held is lost; and
        /// the status the change event saw each time it fired, on a background thread. A second
        /// server beside it, once the first is Normal, must fire its own change event.
        /// </summary>
        public string Heartbeat(string backendUrl, string ownUrl)
        {
            if (ChannelServices.RegisteredChannels.Length == 0)
                ChannelServices.RegisterChannel(new TcpClientChannel(), false);
            Hashtable keys = new Hashtable();
            keys["ServerCommon"] = new ServiceObject { URL = ownUrl };
            RemotingServer server = new RemotingServer(backendUrl, keys);
            server.InitServiceUrlList("ServerCommon", backendUrl + "/ServerCommon");
            ArrayList seen = ArrayList.Synchronized(new ArrayList());
            server.SetChangeEvent(delegate { seen.Add(Thread.CurrentThread.IsBackground ? (object)server.Valid : "foreground"); });
            server.CheckHeartBeat();
            WaitFor(() => seen.Count > 0 || server.Valid != RemoteServerStatus.Normal);
            if (seen.Count > 0)
            {
                // A second external server's heartbeat keeps a status of its own.
                RemotingServer other = new RemotingServer(backendUrl, keys);
                other.InitServiceUrlList("ServerCommon", backendUrl + "/ServerCommon");
                bool otherLoaded = false;
                other.SetChangeEvent(delegate { otherLoaded = true; });
                other.CheckHeartBeat();
                WaitFor(() => otherLoaded);
                if (!otherLoaded) seen.Add("second-silent");
                server.DeleteServiceInfo("ServerCommon");
                WaitFor(() => seen.Count > 1);
            }
            return server.Valid + ", seen: " + string.Join(" ", seen.ToArray());
        }

        /// <summary>
        /// Starts the service daemon while the test service's Hold call is busy. Returns the memory
        /// learned under the key the pool's preflight looks up, and the keys of DM_ServerUsed.dat.
        /// </summary>
        public double ServiceSnapshot(string key, out ArrayList written)
        {
            IServerPool pool = new IServerPool();
            pool.ServerName = "Tests";
            pool.LoadClass(typeof(Orders), "MesDB");
            ListedFrom servers = new ListedFrom();
            servers["Tests"] = pool;
            Directory.CreateDirectory("log/Daemon");
            File.Delete("log/Daemon/DM_ServerUsed.dat");
            SrvDaemon daemon = new SrvDaemon(servers);

            Orders.Gate.Reset();
            new Thread(() => pool.HandleMethod(typeof(Orders).FullName, "Hold", null)).Start();
            WaitFor(() => ((ArrayList)((Hashtable)pool.HtComponent[typeof(Orders).FullName])[1]).Count == 1);
            daemon.StartDaemon();
            WaitFor(() => File.Exists("log/Daemon/DM_ServerUsed.dat"));
            Orders.Gate.Set();
            if (!servers.Background)
                throw new InvalidOperationException("the service daemon runs in the foreground");

            written = new ArrayList();
            byte[] data = File.ReadAllBytes("log/Daemon/DM_ServerUsed.dat");
            for (int at = 0; at < data.Length; )
            {
                int size = (int)BitConverter.ToInt64(data, at);
                byte[] record = new byte[size];
                Array.Copy(data, at + 8, record, 0, size);
                SrvClassInfo info = (SrvClassInfo)Utility.ReSerializable(Utility.Decompress(record));
                written.Add(info.ServerName + "." + info.ClassName + "." + info.MethodName);
                at += 8 + size;
            }
            return daemon.SrvClassManager.ContainsKey(key) ? ((SrvClassInfo)daemon.SrvClassManager[key]).AvgMemUsed : -1;
        }

        /// <summary>
        /// Records resources for about two seconds, then reads back from three seconds ago to two
        /// seconds ahead.
        /// </summary>
        public DataTable ResourceRecord()
        {
            ResDaemon daemon = new ResDaemon();
            daemon.StartDaemon();
            Thread.Sleep(2500);
            DataTable table = daemon.DaemonResData(DateTime.Now.AddSeconds(2), 6, 1);
            daemon.Dispose();
            return table;
        }
    }
}
