/*
 * Orders is the component the tests call. This DLL is published as the service Tests, so each
 * public method here can be called remotely. Backend's static constructor publishes the back end
 * once, on first use; Call and CallClass then send a CallingMessage to it through a remoting
 * proxy. Parallel runs are off because the tests share this back end, its pool and Orders.Gate.
 */
using System;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Core.Mes.IBaseInterface;
using Core.Mes.Server;
using Core.Mes.ServerFrameWork;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Mes.ServerFrameWork.Tests
{
    /// <summary>
    /// The test service's business component: this DLL is published as the service "Tests".
    /// </summary>
    public class Orders : IComponent
    {
        /// <summary>
        /// Starts signaled, so Hold returns at once; tests Reset it to keep calls busy and Set it
        /// to let them finish.
        /// </summary>
        public static readonly ManualResetEvent Gate = new ManualResetEvent(true);
        public int Disposed;

        /// <summary>
        /// PoolTests expects two instances preloaded and at most four lent at once.
        /// </summary>
        public override int minValue { get { return 2; } }
        public override int maxValue { get { return 4; } }
        public override void Dispose() { Disposed++; }

        public ReturnObject Echo(string text) { return new ReturnObject(text, 0, ""); }
        /// <summary>
        /// Returns a plain string, which the tests expect back as ErrCode 10005 with the string in
        /// RealObject.
        /// </summary>
        public string Plain() { return "plain"; }
        public ReturnObject Fail() { throw new InvalidOperationException("order failed"); }
        public ReturnObject Objects() { return new ReturnObject(OwnObjects, 0, ""); }
        public ReturnObject Overloaded(string text) { return Echo(text); }
        public ReturnObject Overloaded(int number) { return Echo(number.ToString()); }

        public ReturnObject Hold()
        {
            Gate.WaitOne();
            return new ReturnObject(null, 0, "");
        }

        public ReturnObject Rows(int count)
        {
            DataTable table = new DataTable("ORDERS");
            table.Columns.Add("ID", typeof(int));
            for (int i = 0; i < count; i++) table.Rows.Add(i);
            DataSet ds = new DataSet();
            ds.Tables.Add(table);
            return new ReturnObject(ds, 0, "");
        }
    }

    /// <summary>
    /// One back end for the whole run, started as the program starts it: this DLL and the two
    /// stand-in services published on 127.0.0.1 at a free port, past a DLL that isn't there.
    /// </summary>
    public static class Backend
    {
        public static readonly ServerConfigure Conf = new ServerConfigure();
        public static readonly string Dll = typeof(Orders).Assembly.Location;
        public static readonly string Url;

        static Backend()
        {
            // Port 0 makes the system choose a free port, and the listener is stopped before
            // Publish binds that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Conf.ServerPort = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
            free.Stop();
            Conf.MainServerIP = "127.0.0.1";
            // RemoteTests expects external servers to read this 2.5 back through ServerCommon.
            Conf.PriorityFactor = 2.5;
            Program.Publish(Conf, new[] { Dll, "Missing.dll", "ServerCommon.dll", "ServerListener.dll" });
            Url = "tcp://127.0.0.1:" + Conf.ServerPort;
        }

        public static IServerPool Pool
        {
            get { return (IServerPool)Dispatcher._htServers["Tests"]; }
        }

        public static ReturnObject Call(string method, params object[] args)
        {
            return CallClass(typeof(Orders).FullName, method, args);
        }

        public static ReturnObject CallClass(string className, string method, params object[] args)
        {
            // GetObject only builds a proxy; the connection is made on the first call.
            ICommon service = (ICommon)Activator.GetObject(typeof(ICommon), Url + "/Tests");
            CallingMessage message = new CallingMessage { ServerName = "Tests", ClassName = className, MethodName = method, args = args };
            return service.MethodHandler(message, new ValidateInfo());
        }
    }
}
