/*
 * Starts the server: builds a ServerConfigure from the settings, publishes each DLL given on the
 * command line as a remoting service, and starts the service and resource daemons. Then it
 * connects to every external server listed in conf.ExtServers. Publish fills Dispatcher._htServers
 * with one pool per service, and HTServiceKeys with each service's URL and file keys. Each
 * external server gets a heartbeat and the shared change event, which prints every server's
 * status. Main then sleeps forever so the process keeps serving.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Core.Mes.ServerFrameWork;
using QuanoLix;

namespace Core.Mes.Server
{
    /// <summary>
    /// 服务器启动：发布命令行中的服务 DLL，启动守护线程，连接 RemoteServerUrl 中的外部服务器
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Maps a service name to its ServiceObject; Publish fills it, and it is passed to each
        /// pool and to each external server.
        /// </summary>
        public static readonly Hashtable HTServiceKeys = new Hashtable();
        public static readonly Hashtable HtExtServer = new Hashtable();

        public static void Main(string[] args)
        {
            ServerConfigure conf = new ServerConfigure();
            Publish(conf, args);
            // Started after Publish, so the table given to the service daemon already holds every
            // published pool.
            new SrvDaemon(Dispatcher._htServers).StartDaemon();
            new ResDaemon().StartDaemon();

            conf.ssc_event = delegate
            {
                foreach (RemotingServer server in HtExtServer.Values)
                    Console.WriteLine("{0}: {1}", server.ExternServerName, server.Valid);
            };
            foreach (string url in conf.ExtServers.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                RemotingServer server = new RemotingServer(url, HTServiceKeys);
                server.InitServiceUrlList("ServerCommon", url + "/ServerCommon");
                server.SetChangeEvent(conf.ssc_event);
                server.CheckHeartBeat();
                HtExtServer[url] = server;
            }
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// 在 ServerIP:ServerPort 上为每个服务 DLL 建立实例池并发布其 Dispatcher
        /// </summary>
        public static void Publish(ServerConfigure conf, string[] dllFiles)
        {
            Directory.CreateDirectory("log/Method");
            Hashtable channel = new Hashtable();
            channel["port"] = conf.ServerPort;
            channel["bindTo"] = conf.MainServerIP;
            ChannelServices.RegisterChannel(new TcpChannel(channel, null, null), false);
            Dispatcher.htDBManager["MesDB"] = new DBManager(conf.MESDB);

            string url = string.Format("tcp://{0}:{1}", conf.MainServerIP, conf.ServerPort);
            foreach (string dll in dllFiles)
            {
                string path = Path.GetFullPath(dll);
                string name = Path.GetFileNameWithoutExtension(path);
                IServerPool pool = new IServerPool();
                pool.ServerName = name;
                pool.DBManagerList = Dispatcher.htDBManager;
                pool.HTServiceKeys = HTServiceKeys;
                pool.HtExtServer = HtExtServer;
                pool.ServerConfig = conf;
                // A DLL that fails to load is skipped and never reaches either table; the tests
                // pass "Missing.dll" to check this.
                if (!pool.LoadAllClass(path, "MesDB"))
                {
                    Console.WriteLine("{0} was not loaded", path);
                    continue;
                }
                pool.AssemblyName = AssemblyName.GetAssemblyName(path).FullName;

                ServiceObject service = new ServiceObject();
                service.ServerName = name;
                service.URL = url;
                service.DLL_FileName = path;
                pool.GetFileKey(path, out service.MD5_KEY, out service.SHA256_KEY);
                HTServiceKeys[name] = service;
                Dispatcher._htServers[name] = pool;
                // Marshal publishes the Dispatcher at URI name on the channel registered above.
                // The null is the Dispatcher's own object list, which ServeTests shows reaching
                // the component that serves the call.
                RemotingServices.Marshal(new Dispatcher(pool, conf, null), name);
                Console.WriteLine("{0} published at {1}/{0}", name, url);
            }
        }
    }
}
