/*
 * Exercises RemotingServer, the client side of an external server, against the back end. It covers
 * the heartbeat's control handshake through ServerCommon, and loading the remote service list and
 * comparing file keys. It also covers running a method that is redirected, and a Dispatcher with
 * no local classes relaying through its external servers.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using Core.Mes.IBaseInterface;
using Xunit;

namespace Core.Mes.ServerFrameWork.Tests
{
    /// <summary>
    /// A remote that answers every call with a redirect to the test service.
    /// </summary>
    public class Redirector : MarshalByRefObject, ICommon
    {
        public ReturnObject MethodHandler(CallingMessage message, ValidateInfo validateInfo)
        {
            return new ReturnObject();
        }

        public ReturnObjectEx MethodHandlerEx(CallingMessageEx message, ValidateInfo validateInfo)
        {
            return new ReturnObjectEx { ReDirectURL = Backend.Url + "/Tests" };
        }
    }

    public class RemoteTests
    {
        private static RemotingServer Connect(Hashtable mainServiceKeys)
        {
            RemotingServer server = new RemotingServer(Backend.Url, mainServiceKeys);
            server.InitServiceUrlList("ServerCommon", Backend.Url + "/ServerCommon");
            return server;
        }

        private static CallingMessageEx Message(string serverName, int redirectLimit, bool inner)
        {
            return new CallingMessageEx { ServerName = serverName, ClassName = typeof(Orders).FullName, MethodName = "Echo", args = new object[] { "relayed" }, RedirectLimit = redirectLimit, InnerServerRedirect = inner };
        }

        [Fact]
        public void HeartbeatGivesControlToTheFirstCallerAndReportsItsLoss()
        {
            string url = Backend.Url;
            // The first heartbeat takes control, goes Normal, and turns Unable once its
            // ServerCommon entry is deleted. ControlIt remembers that first caller in the back
            // end's domain, so the second heartbeat sees ControlByOthers and its change event
            // never fires. These two lines must stay in this order.
            Assert.Equal("Unable, seen: Normal Unable", Isolated.Run(d => d.Heartbeat(url, "tcp://first")));
            Assert.Equal("ControlByOthers, seen: ", Isolated.Run(d => d.Heartbeat(url, "tcp://second")));
        }

        [Fact]
        public void LoadExternServicesComparesKeysAndDisablesUnlisted()
        {
            Hashtable keys = new Hashtable(Backend.Pool.HTServiceKeys);
            // Tests keeps matching keys, ServerListener gets keys that differ from the remote
            // list, and Gone is absent from that list; they are expected to end Normal, UnMatch
            // and Unable.
            keys["ServerListener"] = new ServiceObject { MD5_KEY = "other", SHA256_KEY = "other" };
            RemotingServer server = Connect(keys);
            server.CreateServiceInfo("Gone", Backend.Url + "/Gone", "", "");
            server.LoadExternServices();

            Assert.Equal(ServiceObjectStatus.Normal, ((ServiceObject)server.HTServices["Tests"]).Valid);
            Assert.Equal(ServiceObjectStatus.UnMatch, ((ServiceObject)server.HTServices["ServerListener"]).Valid);
            Assert.Equal(ServiceObjectStatus.Unable, ((ServiceObject)server.HTServices["Gone"]).Valid);
            Assert.Equal(2.5, server.PriorityFactor);
        }

        [Fact]
        public void ExecuteMethodFindsFollowsAndGivesUp()
        {
            RemotingServer server = Connect(Backend.Pool.HTServiceKeys);
            SimpleReturnObject info;
            // A service this server has no entry for is expected to give ErrCode 10012.
            server.ExecuteMethod("Nowhere", typeof(Orders).FullName, "Echo", null, out info);
            Assert.Equal(10012, info.ErrCode);

            RemotingServices.Marshal(new Redirector(), "Redirector");
            // Points Tests at the Redirector, so a call reaches it first and then follows the
            // redirect to the real Tests service.
            server.CreateServiceInfo("Tests", Backend.Url + "/Redirector", "", "");
            Assert.Equal("relayed", server.ExecuteMethod(Message("Tests", 1, true), out info).RealObject);
            // With RedirectLimit 0 the redirect is not followed, and ErrCode 1 comes back.
            server.ExecuteMethod(Message("Tests", 0, true), out info);
            Assert.Equal(1, info.ErrCode);
        }

        [Fact]
        public void RelayRunsTheCallOnTheChosenRemote()
        {
            RemotingServer remote = Connect(Backend.Pool.HTServiceKeys);
            remote.LoadExternServices();
            IServerPool empty = new IServerPool();
            empty.HtExtServer = new Hashtable();
            empty.HtExtServer[Backend.Url] = remote;
            ServerConfigure conf = new ServerConfigure();
            conf.PriorityFactor = 0;
            Dispatcher dispatcher = new Dispatcher(empty, conf, null);

            Assert.Equal("relayed", dispatcher.MethodHandlerEx(Message("Tests", 1, true), new ValidateInfo()).RealObject);
            // idle reads PriorityFactor 0 from the back end while it loads, and the back end goes
            // back to 2.5 right after. So remote holds 2.5 and idle holds 0.
            Backend.Conf.PriorityFactor = 0;
            RemotingServer idle = Connect(Backend.Pool.HTServiceKeys);
            idle.LoadExternServices();
            Backend.Conf.PriorityFactor = 2.5;
            idle.CreateServiceInfo("Tests", Backend.Url + "/Idle", "", "");
            // Whichever of the two the Hashtable gives last, the redirect names the one chosen.
            foreach (string[] keys in new[] { new[] { "a", "b" }, new[] { "b", "a" } })
            {
                empty.HtExtServer = new Hashtable { { keys[0], remote }, { keys[1], idle } };
                // The expected URL is remote's Tests; idle's entry points at Idle, which nothing
                // publishes.
                Assert.Equal(Backend.Url + "/Tests", dispatcher.MethodHandlerEx(Message("Tests", 1, false), new ValidateInfo()).ReDirectURL);
            }
            // The call ends with the same not-found message the local Dispatcher gives for an
            // unknown class.
            Assert.Equal("未找到请求的服务！[2]", dispatcher.MethodHandlerEx(Message("ServerCommon", 1, true), new ValidateInfo()).ErrMessage);
        }
    }
}
