// Stand-in for the main server's ServerCommon service (Core.Mes.ServerCommon.UserInfoManager),
// which is not in this repository: only the two methods RemotingServer calls, answered from
// this back end's own service table and settings.
using System.Data;
using Core.Mes.IBaseInterface;
using Core.Mes.ServerFrameWork;

namespace Core.Mes.ServerCommon
{
    public class UserInfoManager : IComponent
    {
        private static readonly object controlLock = new object();
        private static string controller = null;

        /// <summary>
        /// The first server that asks takes control; every caller is told that server's URL.
        /// </summary>
        public ReturnObject ControlIt(string callerUrl)
        {
            lock (controlLock)
            {
                if (controller == null)
                    controller = callerUrl;
                return new ReturnObject(controller, 1314, "");
            }
        }

        /// <summary>
        /// This back end's PriorityFactor (CONFIG) and the services it publishes (ServiceList).
        /// </summary>
        public ReturnObject GetServerList()
        {
            DataSet ds = new DataSet();
            DataTable config = ds.Tables.Add("CONFIG");
            config.Columns.Add("NAME");
            config.Columns.Add("VALUE", typeof(double));
            config.Rows.Add("PriorityFactor", ServerConfig.PriorityFactor);

            DataTable list = ds.Tables.Add("ServiceList");
            list.Columns.Add("servername");
            list.Columns.Add("URL");
            list.Columns.Add("MD5_KEY");
            list.Columns.Add("SHA256_KEY");
            foreach (ServiceObject service in HTServiceKeys.Values)
                list.Rows.Add(service.ServerName, service.URL, service.MD5_KEY, service.SHA256_KEY);
            return new ReturnObject(ds, 0, "");
        }
    }
}
