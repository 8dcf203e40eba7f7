/*
 * Runs calls through the published back end and checks the answers. It covers a successful echo,
 * the error codes for a missing class or method, a non-ReturnObject result and a thrown exception.
 * It also covers the debug log, and large DataSets that come back compressed and are unboxed by
 * RemotingServer.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using Core.Mes.IBaseInterface;
using Xunit;

namespace Core.Mes.ServerFrameWork.Tests
{
    public class ServeTests
    {
        [Fact]
        public void PublishedServiceAnswersACallAtItsUrl()
        {
            ReturnObject answer = Backend.Call("Echo", "hello");
            Assert.Equal(0, answer.ErrCode);
            Assert.Equal("hello", answer.RealObject);
            Assert.False(Dispatcher._htServers.ContainsKey("Missing"));

            // A Dispatcher's own object list reaches the pooled component that serves its call.
            ArrayList own = new ArrayList();
            IServerPool pool = new IServerPool();
            pool.LoadAllClass(Backend.Dll, "MesDB");
            CallingMessage message = new CallingMessage { ServerName = "Tests", ClassName = typeof(Orders).FullName, MethodName = "Objects" };
            // The Dispatcher is called directly, not through remoting, so the same list instance
            // reaches the component and can be compared with Assert.Same.
            Assert.Same(own, new Dispatcher(pool, Backend.Conf, own).MethodHandler(message, new ValidateInfo()).RealObject);
        }

        [Fact]
        public void CallErrorsAreReported()
        {
            Assert.Equal("未找到请求的服务！[2]", Backend.CallClass("No.Such.Class", "Echo", "x").ErrMessage);
            Assert.Equal(10002, Backend.Call("NoSuchMethod").ErrCode);
            ReturnObject plain = Backend.Call("Plain");
            // A method that returns a plain value still has that value sent back, with ErrCode
            // 10005.
            Assert.Equal(10005, plain.ErrCode);
            Assert.Equal("plain", plain.RealObject);

            ReturnObject failed = Backend.Call("Fail");
            Assert.NotEqual(0, failed.ErrCode);
            Assert.Equal("order failed", failed.ErrMessage);

            // An overloaded method name fails, and its component still goes back to the pool.
            Assert.NotEqual(0, Backend.Call("Overloaded", "x").ErrCode);
            Assert.Empty((ArrayList)((Hashtable)Backend.Pool.HtComponent[typeof(Orders).FullName])[1]);

            IServerPool withoutDb = new IServerPool();
            withoutDb.LoadAllClass(Backend.Dll, "MesDB");
            // This pool was never given a DBManagerList, and a direct call to Fail is expected to
            // report 20000.
            Assert.Equal(20000, withoutDb.HandleMethod(typeof(Orders).FullName, "Fail", null).ErrCode);
        }

        [Fact]
        public void DebugWritesEachCallToTheDebugLog()
        {
            string marker = Guid.NewGuid().ToString();
            // Debug is switched on in the shared configuration and restored in finally, so later
            // calls don't write to the log.
            Backend.Conf.Debug = "true";
            try { Backend.Call("Echo", marker); }
            finally { Backend.Conf.Debug = "false"; }
            // The log file name carries the current day in yyyy_MM_dd form.
            string log = string.Format("log/Method/DebugLog_{0}.txt", DateTime.Now.ToString("yyyy_MM_dd"));
            Assert.Contains("Parameters:" + marker, File.ReadAllText(log));
        }

        [Fact]
        public void LargeDataSetComesBackCompressedAndUnBoxes()
        {
            ReturnObject answer = Backend.Call("Rows", 150);
            // The 150 rows come back as bytes rather than as a DataSet.
            Assert.IsType<byte[]>(answer.RealObject);
            // This RemotingServer is used only for UnBoxing; no heartbeat is started on it.
            RemotingServer client = new RemotingServer("client", new Hashtable());
            SimpleReturnObject info;

            DataSet ds = (DataSet)client.UnBoxing(answer, out info);
            Assert.Equal(0, info.ErrCode);
            Assert.Equal(150, ds.Tables["ORDERS"].Rows.Count);

            answer = Backend.Call("Rows", 150);
            // Changing the recorded Compress_size to 1 makes the check fail, so UnBoxing returns
            // null with ErrCode 1.
            answer.RealDataSet.Tables["RETURN_RESULT"].Rows[0]["Compress_size"] = 1;
            Assert.Null(client.UnBoxing(answer, out info));
            Assert.Equal(1, info.ErrCode);
        }
    }
}
