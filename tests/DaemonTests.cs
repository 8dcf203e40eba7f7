/*
 * The resource and service daemon tests run inside Isolated, whose AppDomain is unloaded
 * afterwards to end the daemon threads. The ExtSrvDaemon loop runs on a background thread of its
 * own.
 */
using System.Collections;
using System.Data;
using System.Linq;
using System.Threading;
using Xunit;

namespace Core.Mes.ServerFrameWork.Tests
{
    public class DaemonTests
    {
        [Fact]
        public void ResourceDaemonRecordsEachSecond()
        {
            DataRow[] rows = Isolated.Run(d => d.ResourceRecord()).Rows.Cast<DataRow>().ToArray();
            Assert.Contains(rows, r => (int)r["EMPTY"] == 1 && (double)r["MemUsed"] > 0);
            // The last row is a second still ahead, which the test expects to be flagged EMPTY 0.
            Assert.Equal(0, (int)rows.Last()["EMPTY"]);
        }

        [Fact]
        public void ServiceDaemonLearnsBusyMethodsAndWritesThem()
        {
            // Keys are service, class and method in upper case, for example
            // TESTS.CORE.MES.SERVERFRAMEWORK.TESTS.ORDERS.HOLD.
            string key = "TESTS." + typeof(Orders).FullName.ToUpper() + ".HOLD";
            ArrayList written = null;
            double learned = Isolated.Run(d => d.ServiceSnapshot(key, out written));
            Assert.True(learned > 0, "learned " + learned);
            Assert.Contains(key, written.Cast<string>());
        }

        [Fact]
        public void ExtServerCallsBackOnlyWhileResumed()
        {
            ExtSrvDaemon daemon = new ExtSrvDaemon();
            int calls = 0;
            Thread loop = new Thread(() => daemon.ShowExtServer(() => Interlocked.Increment(ref calls))) { IsBackground = true };
            loop.Start();
            Thread.Sleep(500);
            Assert.Equal(0, calls);
            daemon.ResumeMe();
            for (int i = 0; i < 50 && calls == 0; i++) Thread.Sleep(100);
            Assert.Equal(1, calls);
            // The loop never returns on its own, so its thread is aborted.
            loop.Abort();
        }
    }
}
