/*
 * Checks the Orders instance pool, held in HtComponent under the class name: index 0 is the free
 * list and index 1 the busy list.
 */
using System.Collections;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Mes.IBaseInterface;
using Xunit;

namespace Core.Mes.ServerFrameWork.Tests
{
    public class PoolTests
    {
        private static Hashtable OrdersMap(IServerPool pool)
        {
            return (Hashtable)pool.HtComponent[typeof(Orders).FullName];
        }

        [Fact]
        public async Task PoolPreloadsLendsWaitsAndReturns()
        {
            Hashtable orders = OrdersMap(Backend.Pool);
            ArrayList free = (ArrayList)orders[0], busy = (ArrayList)orders[1];
            Assert.Equal(2, free.Count);

            Orders.Gate.Reset();
            // Four Hold calls lend every instance that maxValue allows.
            Task[] holders = Enumerable.Range(0, 4).Select(i => Task.Run(() => Backend.Call("Hold"))).ToArray();
            for (int i = 0; i < 100 && busy.Count < 4; i++) Thread.Sleep(50);
            object[] lent = busy.ToArray();
            // With the memory preflight on, a full pool still makes the caller wait.
            Backend.Pool.srvDaemon = new SrvDaemon(null);
            ReturnObject refused = Backend.Call("Echo", "x");
            Backend.Pool.srvDaemon = null;
            Orders.Gate.Set();
            await Task.WhenAll(holders);

            Assert.Equal(4, lent.Length);
            Assert.Equal(10001, refused.ErrCode);
            // Two preloaded instances plus two created ones make four lent. Once they are freed,
            // three go back to the free list and exactly one is disposed.
            Assert.Equal(3, free.Count);
            Assert.Equal(1, lent.Count(o => ((Orders)o).Disposed == 1));
        }

        [Fact]
        public void DisposeReleasesEveryPooledComponentOnce()
        {
            IServerPool pool = new IServerPool();
            pool.LoadAllClass(Backend.Dll, "MesDB");
            object[] pooled = ((ArrayList)OrdersMap(pool)[0]).ToArray();
            pool.Dispose();
            Assert.All(pooled, o => Assert.Equal(1, ((Orders)o).Disposed));
        }
    }
}
