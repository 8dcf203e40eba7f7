/*
 * Acts as the client-side gateway to one remote server reached through .NET Remoting. It keeps a
 * table from service names to URLs and a table of ServiceObject entries that hold each service's
 * proxy and hash keys. Every ExecuteMethod overload ends in the CallingMessageEx version, which
 * finds the service, calls MethodHandlerEx on its proxy and follows redirects up to a limit.
 * CheckHeartBeat starts a background loop that claims control through the ServerCommon service,
 * refreshes the service list with LoadExternServices and raises the change event. SyncFiles pushes
 * main-server DLLs whose keys differ, and UnBoxing unpacks results that arrive compressed.
 */
using System;
using System.Collections;
using System.Data;
using System.Windows.Forms;
using Core.Mes.Common;
using Core.Mes.IBaseInterface;
using System.IO;
using System.Diagnostics;

namespace Core.Mes.ServerFrameWork
{
    public class RemotingServer
    {
        /// <summary>
        /// Service entries of the main server, keyed by service name; they supply the reference
        /// MD5/SHA256 keys, the DLL paths for SyncFiles and the ServerCommon URL the heartbeat
        /// sends.
        /// </summary>
        private Hashtable MainServiceKeys;

        /// <summary>
        /// Starts at 1.0 and is only replaced by the PriorityFactor row of the CONFIG table read in
        /// LoadExternServices.
        /// </summary>
        private double _priorityFactor = 1.0;

        // 优先因子，是否用此因子提供服务由客户端进行判断
        public double PriorityFactor
        {
            get { return _priorityFactor; }
        }

        private string _externServerName = "";

        // 远程服务器名称
        public string ExternServerName
        {
            get { return _externServerName; }
        }

        /// <summary>
        /// Multicast delegate raised by the heartbeat loop; it stays null until SetChangeEvent adds
        /// a handler.
        /// </summary>
        private ExtSrvDaemon.ShowExtSrvEvent ServiceStatusChanged = null;

        public bool Enable = true;

        /// <summary>
        /// Last_Status is true while the last heartbeat found this instance in control; together
        /// with Last_UpdateTime it limits how often the service list is reloaded.
        /// </summary>
        bool Last_Status = false;
        DateTime Last_UpdateTime = DateTime.Now;

        public RemoteServerStatus Valid = RemoteServerStatus.Normal;

        /// <summary>
        /// The URL list can hold names with no entry in _htServices yet; FindRemoteServer builds
        /// the missing entry on first use.
        /// </summary>
        private Hashtable _htServiceUrlList = new Hashtable();//各个DLL中的类的参访URL列表集合

        /// <summary>
        /// Service name to ServiceObject; ExecuteMethod takes its proxy from here.
        /// </summary>
        private Hashtable _htServices = new Hashtable();

        public RemotingServer(string _ServerName, Hashtable _MainServiceKeys)
        {
            _externServerName = _ServerName;
            MainServiceKeys = _MainServiceKeys;
        }

        public Hashtable HTServices
        {
            get { return _htServices; }
        }

        /// <summary>
        /// Creates or updates the entry for ServerName. The URL list entry is only added the first
        /// time, so a later call with a new URL updates the ServiceObject but leaves the list
        /// unchanged.
        /// </summary>
        public void CreateServiceInfo(string ServerName, string URL, string MD5_KEY, string SHA256_KEY)
        {
            if (!_htServiceUrlList.ContainsKey(ServerName))
            {
                _htServiceUrlList.Add(ServerName, URL);
            }
            ServiceObject serviceObj = null;
            if (!_htServices.ContainsKey(ServerName))
            {
                serviceObj = new ServiceObject();
                _htServices.Add(ServerName, serviceObj);
            }
            else
            {
                serviceObj = (ServiceObject)_htServices[ServerName];
            }
            serviceObj.ServerName = ServerName;
            serviceObj.MD5_KEY = MD5_KEY;
            serviceObj.SHA256_KEY = SHA256_KEY;
            // Activator.GetObject only builds a proxy and contacts the server on the first call,
            // so a wrong URL fails later, inside ExecuteMethod.
            if (serviceObj.instance == null)
            {
                serviceObj.instance = (ICommon)Activator.GetObject(typeof(ICommon), URL);
            }
            else
            {
                // This comparison must run before URL is overwritten below; otherwise a changed
                // URL would keep the old proxy.
                if (serviceObj.URL != URL)
                {
                    serviceObj.instance = (ICommon)Activator.GetObject(typeof(ICommon), URL);
                }
            }
            serviceObj.URL = URL;
        }

        /// <summary>
        /// 20120411,与主服务器进行比较，主要解决开发时的DLL名不换，但版本更换，无法同步的问题。
        /// </summary>
        /// <param name="ServerName"></param>
        /// <param name="Main_MD5_KEY"></param>
        /// <param name="Main_SHA256_KEY"></param>
        public void CompareMainService(string ServerName, string Main_MD5_KEY, string Main_SHA256_KEY)
        {
            // Marks the service Normal only when both keys equal the main server's; if either
            // differs the status is UnMatch. A name with no entry is ignored.
            ServiceObject serviceObj = null;
            if (_htServices.ContainsKey(ServerName))
            {
                serviceObj = (ServiceObject)_htServices[ServerName];
                if (Main_MD5_KEY == serviceObj.MD5_KEY && Main_SHA256_KEY == serviceObj.SHA256_KEY)
                {
                    serviceObj.Valid = ServiceObjectStatus.Normal;
                }
                else
                {
                    serviceObj.Valid = ServiceObjectStatus.UnMatch;
                }

            }
        }

        /// <summary>
        /// Removes the name from both tables, so FindRemoteServer no longer finds it and
        /// ExecuteMethod reports a missing service.
        /// </summary>
        public void DeleteServiceInfo(string ServerName)
        {
            if (_htServiceUrlList.ContainsKey(ServerName))
                _htServiceUrlList.Remove(ServerName);
            if (_htServices.ContainsKey(ServerName))
                _htServices.Remove(ServerName);
        }

        /// <summary>
        /// Unlike DeleteServiceInfo this keeps the entry and its proxy; ExecuteMethod does not read
        /// Valid or Enable, so calls to a disabled service still go out.
        /// </summary>
        public void DisableServiceInfo(string ServerName)
        {
            if (_htServices.ContainsKey(ServerName))
            {
                ServiceObject serviceObj = (ServiceObject)_htServices[ServerName];
                serviceObj.Valid = ServiceObjectStatus.Unable;
            }
        }

        /// <summary>
        /// Each call adds another handler to the delegate; registering the same handler twice makes
        /// it run twice per status change.
        /// </summary>
        public void SetChangeEvent(ExtSrvDaemon.ShowExtSrvEvent ssc_event)
        {
            //添加处理事件
            this.ServiceStatusChanged += new ExtSrvDaemon.ShowExtSrvEvent(ssc_event.Invoke);
        }

        public void SetEnableFlag(string ServerName, bool enable)
        {
            if (_htServices.ContainsKey(ServerName))
            {
                ServiceObject serviceObj = (ServiceObject)_htServices[ServerName];
                serviceObj.Enable = enable;
            }
        }

        /// <summary>
        /// Returns at once; the loop runs on a background thread, so it does not keep the process
        /// alive and is never stopped.
        /// </summary>
        public void CheckHeartBeat()
        {
            System.Threading.Thread heartBeatThread = new System.Threading.Thread(new System.Threading.ThreadStart(ListenHeartBeat));
            heartBeatThread.IsBackground = true;
            heartBeatThread.Start();
        }

        /// <summary>
        /// Every 5 seconds asks ServerCommon to take control on behalf of this client's
        /// ServerCommon URL. This instance counts as in control only when the error code is 1314
        /// and the returned name equals the one sent.
        /// </summary>
        private void ListenHeartBeat()
        {
            while (true)
            {
                try
                {
                    SimpleReturnObject outInfo = new SimpleReturnObject();
                    // If MainServiceKeys has no ServerCommon entry, this throws, and the catch
                    // below marks the server Unable.
                    string MyServiceName = ((ServiceObject)MainServiceKeys["ServerCommon"]).URL + "/ServerCommon";
                    ReturnObjectEx rtnObj = this.ExecuteMethod("ServerCommon", "Core.Mes.ServerCommon.UserInfoManager", "ControlIt", new object[] { MyServiceName }, out outInfo);
                    if (outInfo.ErrCode == 1314 && rtnObj.RealObject != null)
                    {
                        if (rtnObj.RealObject.ToString() == MyServiceName)
                        {
                            this.Valid = RemoteServerStatus.Normal;
                            // Reloads right after a change to the in-control state, or when 30
                            // seconds have passed since the last reload. Example: last reload at
                            // 10:00:00 while in control; the checks at 10:00:05 to 10:00:25 skip
                            // it, and the one at 10:00:30 or later reloads.
                            if (!(Last_Status && Last_UpdateTime.AddSeconds(30).CompareTo(DateTime.Now) > 0))
                            {
                                LoadExternServices();

                                Last_UpdateTime = DateTime.Now;
                                //引发事件
                                if (this.ServiceStatusChanged != null)
                                {
                                    this.ServiceStatusChanged();
                                }
                            }
                            Last_Status = true;
                        }
                        else
                        {
                            // Last_Status is left as it was, so losing control to another client
                            // raises no event.
                            this.Valid = RemoteServerStatus.ControlByOthers;
                        }
                    }
                    else
                    {
                        this.Valid = RemoteServerStatus.Unable;
                        // The event fires only on the change from in control to not, not on every
                        // failed check.
                        if (Last_Status)
                        {
                            //引发事件
                            if (this.ServiceStatusChanged != null)
                            {
                                this.ServiceStatusChanged();
                            }
                        }
                        Last_Status = false;
                    }
                }
                catch
                {
                    this.Valid = RemoteServerStatus.Unable;
                    if (Last_Status)
                    {
                        //引发事件
                        if (this.ServiceStatusChanged != null)
                        {
                            this.ServiceStatusChanged();
                        }
                    }
                    Last_Status = false;
                }

                System.Threading.Thread.Sleep(5 * 1000);//5秒检查一次
            }
        }

        /// <summary>
        /// Collects the main-server services whose keys differ from this server's, or that this
        /// server lacks, and sends their DLL bytes in one ServerListener.SyncFiles call. The four
        /// lists are filled in step, so index i in each refers to the same DLL. Results and errors
        /// are shown in message boxes instead of being returned.
        /// </summary>
        public void SyncFiles()
        {
            try
            {
                ArrayList ServiceDLLNames = new ArrayList();
                ArrayList DllContent = new ArrayList();
                ArrayList Service_MD5_KEY = new ArrayList();
                ArrayList Service_SHA256_KEY = new ArrayList();

                foreach (string ServiceName in MainServiceKeys.Keys)
                {
                    ServiceObject serviceObj = (ServiceObject)MainServiceKeys[ServiceName];

                    if (MainServiceKeys.ContainsKey(ServiceName))//是否在MainServiceKeys中存在，避免重复循环
                    {
                        if (_htServices.Contains(ServiceName))//如果是第一次更新服务器，那么服务器上没有DLL此处可以为空
                        {
                            ServiceObject childService = (ServiceObject)_htServices[ServiceName];
                            // A service is skipped only when both keys match; if this server has
                            // no entry for it, it is always sent.
                            if (childService.MD5_KEY == serviceObj.MD5_KEY && childService.SHA256_KEY == serviceObj.SHA256_KEY)
                            {
                                continue;
                            }
                        }
                        // Only the file name travels, so the receiving side decides the target
                        // folder.
                        ServiceDLLNames.Add(System.IO.Path.GetFileName(serviceObj.DLL_FileName));
                        FileStream fstream = new FileStream(serviceObj.DLL_FileName, FileMode.Open, FileAccess.Read);
                        byte[] buffer = null;
                        // A zero-length file adds a null buffer, which keeps the four lists
                        // aligned.
                        if (fstream.Length > 0)
                        {
                            buffer = new byte[fstream.Length];
                            fstream.Read(buffer, 0, buffer.GetLength(0));
                        }
                        fstream.Close();
                        DllContent.Add(buffer);
                        Service_MD5_KEY.Add(serviceObj.MD5_KEY);
                        Service_SHA256_KEY.Add(serviceObj.SHA256_KEY);
                    }
                    else
                    {
                        throw (new Exception(string.Format("无法获取主服务器的服务信息[{0}]", ServiceName)));
                    }
                }

                if (ServiceDLLNames.Count > 0)
                {
                    try
                    {
                        SimpleReturnObject outInfo = new SimpleReturnObject();
                        ReturnObjectEx rtnObj = ExecuteMethod("ServerListener", "Core.Mes.ServerListener.ServerListener", "SyncFiles", new object[] { ServiceDLLNames, DllContent, Service_MD5_KEY, Service_SHA256_KEY }, out outInfo);
                        if (outInfo.ErrCode == 0)
                        {
                            MessageBox.Show("同步成功!", "同步服务器");
                        }
                        else
                        {
                            MessageBox.Show("同步失败!\n " + outInfo.ErrMessage, "同步服务器", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }

                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("同步失败!\n " + ex.Message, "同步服务器", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }


                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "同步错误!", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Asks ServerCommon for the server's service list and config, registers or updates each
        /// listed service and checks its keys against the main server. Names known locally but
        /// missing from the list are disabled, not deleted. Every failure, even a cast error, ends
        /// in Debug.Print only, so earlier state stays in place.
        /// </summary>
        public void LoadExternServices()
        {
            try
            {
                //加载数据
                SimpleReturnObject outInfo = new SimpleReturnObject();

                ReturnObjectEx rtnObj = ExecuteMethod("ServerCommon", "Core.Mes.ServerCommon.UserInfoManager", "GetServerList", null, out outInfo);

                if (outInfo.ErrCode != 0)
                {
                    throw new Exception("获取服务器服务列表失败:" + outInfo.ErrMessage);
                }

                // UnBoxing decompresses the result first when it is flagged as compressed, so the
                // cast sees the actual DataSet.
                DataSet ds = (DataSet)UnBoxing(rtnObj, out outInfo);
                if (outInfo.ErrCode != 0)
                {
                    throw new Exception("获取服务器服务列表失败:" + outInfo.ErrMessage);
                }

                if (ds != null && ds.Tables.Contains("ServiceList"))
                {
                    foreach (DataRow dr in ds.Tables["ServiceList"].Rows)
                    {
                        string serviceName = dr["servername"].ToString();
                        // The proxy URL is the row's URL with "/" and the service name added, the
                        // same form the heartbeat uses for ServerCommon.
                        CreateServiceInfo(serviceName, dr["URL"].ToString() + "/" + serviceName, dr["MD5_KEY"].ToString(), dr["SHA256_KEY"].ToString());
                        if (MainServiceKeys.ContainsKey(serviceName))
                        {
                            ServiceObject mainServiceObj = (ServiceObject)MainServiceKeys[serviceName];
                            CompareMainService(serviceName, mainServiceObj.MD5_KEY, mainServiceObj.SHA256_KEY);
                        }
                        else
                        {
                            // Passing "." for both keys makes the service UnMatch unless it
                            // reported exactly those keys, so services the main server lacks are
                            // flagged.
                            CompareMainService(serviceName, ".", ".");
                        }
                    }

                    ArrayList arlTmp = new ArrayList();
                    foreach (string key in _htServiceUrlList.Keys)
                    {
                        // Single quotes are doubled so that a name containing a quote does not
                        // break the DataTable.Select filter.
                        DataRow[] drs = ds.Tables["ServiceList"].Select(string.Format("servername = '{0}'", key.Replace("'", "''")));
                        if (drs == null || drs.GetLength(0) == 0)
                        {
                            arlTmp.Add(key);
                        }
                    }

                    if (arlTmp.Count > 0)
                    {
                        foreach (string tmp in arlTmp)
                        {
                            this.DisableServiceInfo(tmp);
                        }
                    }
                }

                if (ds != null && ds.Tables.Contains("CONFIG"))
                {
                    DataRow[] rows = ds.Tables["CONFIG"].Select("NAME='PriorityFactor'");
                    if (rows != null && rows.GetLength(0) > 0)
                    {
                        // The direct cast needs the VALUE column to hold a double; any other type
                        // throws and is caught below, leaving the factor unchanged.
                        this._priorityFactor = (double)rows[0]["VALUE"];
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.Print(ex.Message);
            }
        }

        #region 	以下定义对外的服务函数

        //以下清单修改请发通知备案

        /// <summary>
        /// 外部调用函数
        /// </summary>
        /// <param name="par"></param>
        /// <param name="errorInfo"></param>
        /// <returns></returns>
        public ReturnObjectEx ExecuteMethod(CallingMessage par, out string errorInfo)
        {
            // Adapts a CallingMessage to the extended form and returns only the error text; the
            // error code stays inside the returned ReturnObjectEx.
            SimpleReturnObject outInfo = new SimpleReturnObject(0, "");
            CallingMessageEx parEx = new CallingMessageEx();
            parEx.FromCallingMessage(par);
            ReturnObjectEx returnEx = this.ExecuteMethod(parEx, out outInfo);
            errorInfo = outInfo.ErrMessage;
            return returnEx;
        }

        public ReturnObjectEx ExecuteMethod(string serverName, string className, string methodName, object[] args, out string errorInfo)
        {
            CallingMessageEx parEx = new CallingMessageEx();
            parEx.ServerName = serverName;
            parEx.ClassName = className;
            parEx.MethodName = methodName;
            parEx.args = args;
            // With a redirect limit of 0, any redirect the server returns ends the call with the
            // too-many-redirects error.
            parEx.RedirectLimit = 0;
            parEx.ServerType = MesServerType.Normal;
            parEx.TransType = NetWorkTransType.Http;
            parEx.visitType = VisitType.Request;

            SimpleReturnObject outInfo = new SimpleReturnObject(0, "");
            ReturnObjectEx returnEx = this.ExecuteMethod(parEx, out outInfo);
            errorInfo = outInfo.ErrMessage;
            return returnEx;
        }

        public ReturnObjectEx ExecuteMethod(string serverName, string className, string methodName, object[] args, out SimpleReturnObject outInfo)
        {
            CallingMessageEx parEx = new CallingMessageEx();
            parEx.ServerName = serverName;
            parEx.ClassName = className;
            parEx.MethodName = methodName;
            parEx.args = args;
            parEx.RedirectLimit = 0;
            parEx.ServerType = MesServerType.Normal;
            parEx.TransType = NetWorkTransType.Http;
            parEx.visitType = VisitType.Request;

            // SimpleReturnObject is a value type, which is why its fields can be set here before
            // outInfo is assigned as a whole.
            outInfo.ErrCode = 0;
            outInfo.ErrMessage = "";

            return this.ExecuteMethod(parEx, out outInfo);
        }

        public ReturnObjectEx ExecuteMethod(CallingMessage par, out SimpleReturnObject outInfo)
        {
            outInfo = new SimpleReturnObject();
            outInfo.ErrCode = 0;
            outInfo.ErrMessage = "";

            CallingMessageEx parEx = new CallingMessageEx();
            parEx.FromCallingMessage(par);
            return this.ExecuteMethod(parEx, out outInfo);
        }

        /// <summary>
        /// Core of every call. An unknown service returns error 10012 without a network call.
        /// Otherwise it calls the proxy and, while a redirect URL comes back and RedirectLimit is
        /// above zero, decrements the limit and retries at that URL. Example: limit 2 follows two
        /// redirects; a third redirect at limit 0 returns error 1.
        /// </summary>
        public ReturnObjectEx ExecuteMethod(CallingMessageEx parEx, out SimpleReturnObject outInfo)
        {
            outInfo = new SimpleReturnObject();
            outInfo.ErrCode = 0;
            outInfo.ErrMessage = "";

            if (!FindRemoteServer(parEx.ServerName))
            {
                outInfo.ErrCode = 10012;
                outInfo.ErrMessage = "未找到请求的服务！[3]";
                return new ReturnObjectEx(null, outInfo.ErrCode, outInfo.ErrMessage);
            }
            else
            {
                try
                {
                    ICommon instance = ((ServiceObject)_htServices[parEx.ServerName]).instance;
                    do
                    {
                        // No ValidateInfo is built here; the default value is sent on every call.
                        ReturnObjectEx rtnObj = instance.MethodHandlerEx(parEx, default(ValidateInfo));
                        if (!string.IsNullOrEmpty(rtnObj.ReDirectURL) && parEx.RedirectLimit == 0)
                        {
                            outInfo.ErrCode = 1;
                            outInfo.ErrMessage = "重定位次数过多！";
                            return new ReturnObjectEx(null, outInfo.ErrCode, outInfo.ErrMessage);
                        }
                        else if (!string.IsNullOrEmpty(rtnObj.ReDirectURL))
                        {
                            // Each redirect replaces the proxy used for the next pass only; the
                            // stored ServiceObject keeps its own proxy.
                            parEx.RedirectLimit = parEx.RedirectLimit - 1;
                            try
                            {
                                instance = (ICommon)Activator.GetObject(typeof(ICommon), rtnObj.ReDirectURL);
                            }
                            catch
                            {
                                // If the redirect proxy cannot be built, one last try goes to the
                                // registered proxy with the limit at 0, so another redirect there
                                // ends with error 1.
                                instance = ((ServiceObject)_htServices[parEx.ServerName]).instance;
                                parEx.RedirectLimit = 0;
                            }
                        }
                        else
                        {
                            outInfo.ErrCode = rtnObj.ErrCode;
                            outInfo.ErrMessage = rtnObj.ErrMessage;
                            return rtnObj;
                        }
                    } while (parEx.RedirectLimit >= 0);
                    // Reached only when the loop leaves with a limit below zero, which needs a
                    // negative starting RedirectLimit followed by a redirect.
                    return new ReturnObjectEx(null, 1, "未能运行服务！");
                }
                catch (Exception ex)
                {
                    outInfo.ErrCode = 1;
                    outInfo.ErrMessage = ex.Message;
                    return new ReturnObjectEx(null, outInfo.ErrCode, outInfo.ErrMessage);
                }

            }
        }


        /// <summary>
        /// Returns true when an entry already exists; otherwise it creates one from the URL list,
        /// and returns false when the name is in neither table.
        /// </summary>
        public bool FindRemoteServer(string serverName)
        {
            //寻找是否已经加载了服务体
            if (!_htServices.Contains(serverName))
                return GetServerUrl(serverName);
            return true;
        }
        //寻找服务器
        private bool GetServerUrl(string serverName)
        {
            if (!_htServiceUrlList.Contains(serverName))
                return false;
            return GetServer(serverName);
        }

        private bool GetServer(string serverName)
        {
            try
            {
                if (!_htServices.Contains(serverName))
                {
                    // The entry starts with empty keys, so CompareMainService would mark it
                    // UnMatch until LoadExternServices fills in the reported keys.
                    CreateServiceInfo(serverName, _htServiceUrlList[serverName].ToString(), "", "");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Registers a URL without building a proxy; the first ExecuteMethod for that name builds
        /// it through FindRemoteServer.
        /// </summary>
        public void InitServiceUrlList(string serverName, string url)
        {
            if (!_htServiceUrlList.ContainsKey(serverName))
                this._htServiceUrlList.Add(serverName, url);
        }

        /// <summary>
        /// 20121211，增加拆箱函数，用于解压缩状态下的结果集。
        /// </summary>
        /// <param name="rtnObj"></param>
        /// <param name="outInfo"></param>
        /// <returns></returns>
        public object UnBoxing(ReturnObjectEx rtnObj, out SimpleReturnObject outInfo)
        {
            // Copies the four result fields into a ReturnObject so that both result shapes share
            // one unpacking path.
            ReturnObject retObj = new ReturnObject();
            retObj.ErrCode = rtnObj.ErrCode;
            retObj.ErrMessage = rtnObj.ErrMessage;
            retObj.RealDataSet = rtnObj.RealDataSet;
            retObj.RealObject = rtnObj.RealObject;
            return this.UnBoxing(retObj, out outInfo);
        }

        /// <summary>
        /// 20121211，增加拆箱函数，用于解压缩状态下的结果集。
        /// </summary>
        /// <param name="rtnObj"></param>
        /// <param name="outInfo"></param>
        /// <returns></returns>
        public object UnBoxing(ReturnObject rtnObj, out SimpleReturnObject outInfo)
        {
            // Setting both fields counts as assigning the out value; any exception below turns
            // into ErrCode 1 with a null result.
            outInfo.ErrCode = 0;
            outInfo.ErrMessage = "";

            try
            {
                if (rtnObj.RealDataSet != null && rtnObj.RealDataSet.Tables.Count > 0 && rtnObj.RealDataSet.Tables.Contains("RETURN_RESULT"))
                {
                    DataTable dtConStatus = rtnObj.RealDataSet.Tables["RETURN_RESULT"];
                    if (dtConStatus.Rows.Count > 0)
                    {
                        // The direct int casts need Int32 column values; another type throws and
                        // ends in the catch.
                        int isCompress = (int)dtConStatus.Rows[0]["IsCompressed"];
                        int unCompress_size = (int)dtConStatus.Rows[0]["UnCompress_size"];
                        int Compress_size = (int)dtConStatus.Rows[0]["Compress_size"];

                        // When the flag is not 1, RealObject is returned as it came, and so is a
                        // result without a RETURN_RESULT table.
                        if (isCompress == 1)
                        {
                            byte[] recDatas = (byte[])rtnObj.RealObject;
                            // Both sizes are checked against the header: for example, if
                            // Compress_size is 500 and 480 bytes arrive, the result is null with
                            // ErrCode 1 before any decompression runs.
                            if (recDatas.GetLength(0) != Compress_size)
                            {
                                outInfo.ErrCode = 1;
                                outInfo.ErrMessage = "接受的数据大小和服务端发送的数据大小不一致，请重试! [可能是网络原因造成]";
                                return null;
                            }

                            byte[] retObject = Utility.Decompress(recDatas);
                            if (retObject.GetLength(0) != unCompress_size)
                            {
                                outInfo.ErrCode = 1;
                                outInfo.ErrMessage = "接受的数据大小和服务端发送的数据大小不一致，请重试! [可能是网络原因造成]";
                                return null;
                            }

                            // The control table is removed only after both size checks pass, so a
                            // failed unpack leaves the DataSet as received.
                            rtnObj.RealDataSet.Tables.Remove("RETURN_RESULT");
                            rtnObj.RealDataSet.AcceptChanges();
                            rtnObj.RealObject = Utility.ReSerializable(retObject);
                        }
                    }
                }
                return rtnObj.RealObject;
            }
            catch (Exception ex)
            {
                outInfo.ErrCode = 1;
                outInfo.ErrMessage = ex.Message;
                return null;
            }
        }

        #endregion
    }
}
