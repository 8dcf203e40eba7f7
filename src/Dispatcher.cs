/*
 * Routes remote service calls to pooled components, either locally or on an external server.
 * MethodHandler and MethodHandlerEx both go through RelayMessage. When redirection is allowed,
 * RelayMessage makes a weighted random pick between this server and eligible servers in
 * Pool.HtExtServer. It then either executes the call remotely or returns the remote service URL.
 * Otherwise ExecuteLocalService calls the pool's HandleMethodEx through reflection, logs slow
 * calls and compresses large DataSet results. All daily log files are written under one static
 * lock, and the configuration comes only from the three-argument constructor.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;

using Core.Mes.IBaseInterface;
using System.IO;
using System.Text;
using Core.Mes.Common;
using System.Diagnostics;

namespace Core.Mes.ServerFrameWork
{
    [Serializable]
    public class Dispatcher : MarshalByRefObject, ICommon
    {
        /// <summary>
        /// Signature for subscribers to status text, raised through SetStatusMessage.
        /// </summary>
        public delegate void GetStatusInfoHandler(string info);
        /// <summary>
        /// Static, so all three log writers in every Dispatcher instance of the process take the
        /// same lock and their entries never interleave.
        /// </summary>
        private static Object lockObj = new Object();

        public static Hashtable _htServers = new Hashtable();   //构造
        public static Hashtable htDBManager = new Hashtable();   //构造
 
        /// <summary>
        /// List passed to the constructor; copied into the pool's OwnObjects when the pool has
        /// none, and passed to every HandleMethodEx call.
        /// </summary>
        private ArrayList _objects = null;
        /// <summary>
        /// Set only by the three-argument constructor; instances made with the parameterless
        /// constructor keep it null, yet ExecuteLocalService, MemoryDispose and RelayMessage read
        /// it.
        /// </summary>
        private ServerConfigure _servConf = null;
        public ServerConfigure ServConfig {
            get { return _servConf; }
        }

        private IServerPool _pool = null;

        public Dispatcher()
        {
        }

        /// <summary>
        /// _objects must be assigned before Pool, because the Pool setter copies it into the pool
        /// when the pool has no list yet.
        /// </summary>
        public Dispatcher(IServerPool pool, ServerConfigure _conf, ArrayList _objs)
        {
            _servConf = _conf;
            _objects = _objs;
            Pool = pool;
        }

        public IServerPool Pool
        {
            get { return _pool; }
            // Never replaces a list the pool already has; assigning null throws
            // NullReferenceException on the OwnObjects check.
            set 
            {
                _pool = value;
                if (_pool.OwnObjects == null && _objects!=null)
                    _pool.OwnObjects = _objects;
            }
        }
        
        #region 动态加载Server  20100819
        private GetStatusInfoHandler _getStatusInfoHandler;

        /// <summary>
        /// The Synchronized accessors lock on this instance while a handler is added or removed.
        /// </summary>
        public event GetStatusInfoHandler getStatusInfo
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { _getStatusInfoHandler += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { _getStatusInfoHandler -= value; }
        }

        /// <summary>
        /// Runs the whole handler chain synchronously and does nothing without subscribers; a
        /// handler that throws stops the later ones and the exception reaches the caller.
        /// </summary>
        protected virtual void SetStatusMessage(String info)
        {
            if (_getStatusInfoHandler != null)
            {
                _getStatusInfoHandler(info);
            }
        }
        #endregion

        #region 内存监测
        /// <summary>
        /// 内存大小检测及处理
        /// </summary>
        public void MemoryDispose()
        {
            // Converts the working set from bytes to whole megabytes by integer division;
            // 1,610,612,736 bytes gives 1536, which against a MemoryMaxSize of 1024 triggers a
            // forced collection.
            Int64 workingSetNum;
            using (Process proc = Process.GetCurrentProcess())
                workingSetNum = proc.WorkingSet64;
            int intWorkingSetNum = (int)(workingSetNum / (1024 * 1024));
            if (intWorkingSetNum > _servConf.MemoryMaxSize)
            {
                try
                {
                    // Full collection across all generations; any exception is swallowed so the
                    // call that triggered the check still runs.
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                }
                catch { }
                // Disposes a fresh Process object for the current process, which releases that
                // object's resources and does not end the process.
                Process.GetCurrentProcess().Dispose();
            }
        }
        #endregion
        #region 日志处理
        /// <summary>
        /// 接口耗时日志记录
        /// </summary>
        public void MethodTimeLog(TimeSpan tspan , object[] objs, object[] args)
        {
            // One file per day, relative to the current working directory; the ./log/Method
            // directory must already exist because StreamWriter does not create directories.
            string filename = string.Format("./log/Method/MethodTimeLog_{0}.txt", DateTime.Now.ToString("yyyy_MM_dd"));
            lock (lockObj)
            {
                using (StreamWriter sw = new StreamWriter(filename, true, Encoding.UTF8))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("==============================================");
                    sb.AppendLine(string.Format("LogWriteTime:{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                    // Duration in milliseconds, with fractions.
                    sb.AppendLine(string.Format("Time:{0}", tspan.TotalMilliseconds));
                    // objs must hold at least two elements, class name then method name; fewer
                    // throws IndexOutOfRangeException and a null element throws
                    // NullReferenceException.
                    sb.AppendLine(string.Format("ClassName:{0}", objs[0].ToString()));
                    sb.AppendLine(string.Format("MethodName:{0}", objs[1].ToString()));
                    // Null arguments are skipped, so the Parameters lines do not show argument
                    // positions.
                    if (args != null)
                    {
                        foreach (object obj in args)
                        {
                            if (obj != null)
                            {
                                sb.AppendLine(string.Format("Parameters:{0}", obj.ToString()));
                            }
                        }
                    }
                    sb.AppendLine("==============================================");
                    sw.WriteLine(sb.ToString());
                }
            }
        }
        /// <summary>
        /// 接口异常处理
        /// </summary>
        public void MethodErrLog(Exception ex, object[] objs, object[] args)
        {
            // Same layout as the time log but without the duration, and with the exception text
            // appended.
            string filename = string.Format("./log/Method/MethodErrLog_{0}.txt", DateTime.Now.ToString("yyyy_MM_dd"));
            lock (lockObj)
            {
                using (StreamWriter sw = new StreamWriter(filename, true, Encoding.UTF8))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("==============================================");
                    sb.AppendLine(string.Format("LogWriteTime:{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                    sb.AppendLine(string.Format("ClassName:{0}", objs[0].ToString()));
                    sb.AppendLine(string.Format("MethodName:{0}", objs[1].ToString()));
                    if (args != null)
                    {
                        foreach (object obj in args)
                        {
                            if (obj != null)
                            {
                                sb.AppendLine(string.Format("Parameters:{0}", obj.ToString()));
                            }
                        }
                    }
                    // Only the outermost exception's message and stack trace are written;
                    // InnerException is not logged.
                    sb.AppendLine(ex.Message);
                    sb.AppendLine(ex.StackTrace);
                    sb.AppendLine("==============================================");
                    sw.WriteLine(sb.ToString());
                }
            }
        }
        /// <summary>
        /// 接口调试日志记录
        /// </summary>
        public void DebugLog(object[] objs, object[] args)
        {
            string filename = string.Format("./log/Method/DebugLog_{0}.txt", DateTime.Now.ToString("yyyy_MM_dd"));
            lock (lockObj)
            {
                if (File.Exists(Path.GetFullPath(filename)))
                {
                    FileInfo f = new FileInfo(Path.GetFullPath(filename));
                    // Size is checked in whole MiB by integer division: a 6.9 MiB file gives 6 and
                    // is kept, and it is deleted only from 7 MiB (7,340,032 bytes), after which
                    // the append below starts a new file.
                    if (f.Length / (1024 * 1024) > 6)
                    {
                        File.Delete(filename);
                    }
                } 
                using (StreamWriter sw = new StreamWriter(filename, true, Encoding.UTF8))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("==============================================");
                    sb.AppendLine(string.Format("LogWriteTime:{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                    sb.AppendLine(string.Format("ClassName:{0}", objs[0].ToString()));
                    sb.AppendLine(string.Format("MethodName:{0}", objs[1].ToString()));
                    if (args != null)
                    {
                        foreach (object obj in args)
                        {
                            if (obj != null)
                            {
                                sb.AppendLine(string.Format("Parameters:{0}", obj.ToString()));
                            }
                        }
                    }
                    sb.AppendLine("==============================================");
                    sw.WriteLine(sb.ToString());
                }
            }
        }
        #endregion
        #region 服务调用
        /// <summary>
        /// 请求转发分发到具体的Server Object
        /// </summary>
        public ReturnObject MethodHandler(CallingMessage message, ValidateInfo validateInfo)
        {
            // Converts the plain message so it can take the RelayMessage path.
            CallingMessageEx messageEx = new CallingMessageEx();
            messageEx.FromCallingMessage(message);
            // With RedirectLimit 0 the external-server branch in RelayMessage is skipped, so calls
            // through this entry always run locally.
            messageEx.RedirectLimit = 0;             //不再转发
            messageEx.InnerServerRedirect = true;    //内部转发请求
            ReturnObjectEx rtn = RelayMessage(messageEx, validateInfo);
            // ReDirectURL is dropped; only error code, message, data set and object are copied
            // into the plain result.
            return new ReturnObject { ErrCode = rtn.ErrCode, ErrMessage = rtn.ErrMessage, RealDataSet = rtn.RealDataSet, RealObject = rtn.RealObject };
        }

        /// <summary>
        /// Unlike MethodHandler, keeps the caller's RedirectLimit and InnerServerRedirect, so the
        /// call may be forwarded or answered with a redirect URL.
        /// </summary>
        public ReturnObjectEx MethodHandlerEx(CallingMessageEx message, ValidateInfo validateInfo)
        {
            return RelayMessage(message, validateInfo);
        }
        /// <summary>
        /// 首先判断是否需要转发请求
        /// 如果在外部系统中找到对应的Server Object则转发请求，否则本地执行
        /// </summary>
        /// <param name="message"></param>
        /// <param name="validateInfo"></param>
        /// <returns></returns>
        private ReturnObjectEx RelayMessage(CallingMessageEx messageEx, ValidateInfo validateInfo)
        {
            //取得ObjectName, MethodName, Pamameters
            string serverName = messageEx.ServerName;
            string assemblyName = messageEx.AssemblyName;
            string className = messageEx.ClassName;
            string methodName = messageEx.MethodName;
            object[] args = messageEx.args;

            //策略：先搜索外部服务，如果没有找到，则在本地调用
            ReturnObjectEx rtn = new ReturnObjectEx();
            try
            {
                #region 共用服务请求转发
                // ToUpper makes the comparison case-insensitive, and SERVERCOMMON requests are
                // never redirected; a null ServerName throws here and lands in the catch below.
                if (serverName.ToUpper() != "SERVERCOMMON" && messageEx.RedirectLimit > 0)
                {
                    // amp accumulates priority weights; valueList holds the running totals, so
                    // each entry marks the upper edge of that candidate's slice.
                    double amp = 0;
                    ArrayList keyList = new ArrayList();
                    ArrayList valueList = new ArrayList();
                    //增加本地PriorityFactor权值
                    keyList.Add("THIS");
                    // This server always sits at index 0 with a slice the size of PriorityFactor.
                    amp += ServConfig.PriorityFactor;
                    valueList.Add(amp);
                    //搜索外部Server Object
                    foreach (string key in Pool.HtExtServer.Keys)
                    {
                        // Only remotes that are Normal and enabled, list serverName, and have a
                        // Normal, enabled service entry get a slice.
                        RemotingServer remoteServer = (RemotingServer)Pool.HtExtServer[key];
                        //判断远程服务器状态，Error和未配置的过滤掉
                        if (remoteServer.Valid != RemoteServerStatus.Normal || !remoteServer.Enable)
                        {
                            continue;
                        }
                        // Called on every request for each usable remote, before its HTServices
                        // table is checked.
                        remoteServer.FindRemoteServer(serverName);
                        if (!remoteServer.HTServices.ContainsKey(serverName))
                            continue;
                        //判断远程服务器Server Object状态
                        ServiceObject svcObj = (ServiceObject)remoteServer.HTServices[serverName];
                        if (svcObj.Valid != ServiceObjectStatus.Normal || !svcObj.Enable)
                            continue;

                        amp += remoteServer.PriorityFactor;
                        keyList.Add(key);
                        valueList.Add(amp);
                    }
                    //随机数对比检查出远程转发服务器
                    Random random = new Random();
                    // Example: local PriorityFactor 2 and remotes weighted 3 and 5 give valueList
                    // [2, 5, 10] and amp 10. A draw of 4.0 is first at or below 5, so index 1 is
                    // chosen, while any draw up to 2 stays local. With no eligible remote the list
                    // is just [THIS] and index 0 is chosen.
                    double key2 = random.NextDouble() * amp;
                    int number = 0;
                    for (int i = 0; i < valueList.Count; i++)
                    {
                        if (key2 <= (double)valueList[i])
                        {
                            number = i;
                            break;
                        }
                    }
                    // Index 0 is this server, so only a nonzero index leaves the local path.
                    if (number != 0)
                    {
                        SimpleReturnObject ro = new SimpleReturnObject();
                        RemotingServer remoteServer = (RemotingServer)Pool.HtExtServer[keyList[number]];
                        // Internal requests are executed on the remote server; other requests only
                        // get the remote service URL in ReDirectURL.
                        if (messageEx.InnerServerRedirect)
                        {
                            rtn = remoteServer.ExecuteMethod(messageEx, out ro);
                        }
                        else
                        {
                            //获取转发URL
                            rtn.ReDirectURL = ((ServiceObject)remoteServer.HTServices[serverName]).URL;
                        }
                        // Once a remote is chosen, nothing runs locally.
                        return rtn;
                    }
                }
                #endregion
                #region 本地服务请求处理
                // Reached when redirection is off, the server is SERVERCOMMON, or the draw fell in
                // the local slice.
                return ExecuteLocalService(messageEx, validateInfo);
                #endregion
            }
            catch (Exception err)
            {
                // Failures are logged with class and method names and returned as an error result
                // carrying the exception message.
                MethodErrLog(err, new object[] { className, methodName }, args);
                return new ReturnObjectEx(null, "服务调用发生异常！ \n" + err.Message);
            }
        }
        /// <summary>
        /// 本地服务调用
        /// </summary>
        /// <param name="message"></param>
        /// <param name="validateInfo"></param>
        /// <returns></returns>
        private ReturnObjectEx ExecuteLocalService(CallingMessageEx messageEx, ValidateInfo validateInfo)
        {
            //每次调用自动监测内存使用情况
            MemoryDispose();

            //取得ServerName, MethodName, Pamameters
            string serverName = messageEx.ServerName;
            string assemblyName = messageEx.AssemblyName;
            string className = messageEx.ClassName;
            string methodName = messageEx.MethodName;
            object[] args = messageEx.args;
            //获取本地服务
            ReturnObjectEx svrObject = new ReturnObjectEx();

            //再往下正式处理
            MethodInfo method = null;
            try
            {
                // The pool is looked up by ClassName, not ServerName; a class absent from
                // HtComponent gets the not-found result tagged [2].
                if (Pool.HtComponent.Contains(className))
                {
                    try
                    {
                        Type poolType = Pool.GetType();
                        // HandleMethodEx is found by name on the pool's runtime type; GetMethod
                        // throws AmbiguousMatchException if that type has several public methods
                        // of that name, and the catch below logs it and returns its message.
                        method = poolType.GetMethod("HandleMethodEx");
                        DateTime inTime = DateTime.Now;
                        // Debug logging turns on only for the exact, case-sensitive string "true".
                        if (_servConf.Debug == "true")
                        {
                            DebugLog(new object[] { className, methodName }, args);
                        }
                        // Exceptions thrown inside HandleMethodEx arrive here wrapped in
                        // TargetInvocationException, so the logged and returned message is the
                        // wrapper's.
                        ReturnObject rtnObj = (ReturnObject)method.Invoke(Pool, new object[] { className, methodName, args, _objects });
                        svrObject.ReDirectURL = "";
                        svrObject.ErrCode = rtnObj.ErrCode;
                        svrObject.ErrMessage = rtnObj.ErrMessage;
                        svrObject.RealDataSet = rtnObj.RealDataSet;
                        svrObject.RealObject = rtnObj.RealObject;
                        DateTime outTime = DateTime.Now;
                        TimeSpan tspan = outTime - inTime;
                        // MethodTime is in seconds: with MethodTime 2, a 2,500 ms call is logged
                        // and a 1,900 ms call is not; the measured time includes the debug log
                        // write.
                        if (tspan.TotalMilliseconds > _servConf.MethodTime * 1000)
                        {
                            MethodTimeLog(tspan, new object[] { className, methodName }, args);
                        }
                        #region 对超过阈值的数据进行压缩
                        if (svrObject.RealObject != null)
                        {
                            // Exact type match: an object of a class derived from DataSet is
                            // returned uncompressed.
                            if (svrObject.RealObject.GetType() == typeof(DataSet))
                            {
                                DataSet ds = (DataSet)svrObject.RealObject;
                                bool isCompressed = false;
                                int count = 0;
                                // Compression is chosen when one table, or the running row total
                                // so far, exceeds CompressThreshold. With a threshold of 1000,
                                // tables of 600 and 500 rows give totals 600 then 1100, so the
                                // second table triggers it.
                                foreach (DataTable dt in ds.Tables)
                                {
                                    count += dt.Rows.Count;
                                    if ((dt.Rows.Count > _servConf.CompressThreshold) || (count > _servConf.CompressThreshold))
                                    {
                                        isCompressed = true;
                                        break;
                                    }
                                }
                                if (isCompressed)
                                {
                                    //最大限度释放内存空间
                                    byte[] srcBytes = Utility.SerializeDataSet(ds);

                                    // The DataSet is serialized before disposal and its reference
                                    // cleared, so only the byte arrays stay held.
                                    ds.Dispose();
                                    ds = null;

                                    svrObject.RealObject = null;
                                    byte[] compressBytes = Utility.CompressBytes(srcBytes);
                                    // Marker table for the receiver, one row: flag 1, uncompressed
                                    // size and compressed size in bytes.
                                    DataTable dt2 = new DataTable("RETURN_RESULT");
                                    dt2.Columns.AddRange(new DataColumn[] { new DataColumn("IsCompressed", Type.GetType("System.Int32")),
                                                                            new DataColumn("UnCompress_size", Type.GetType("System.Int32")),
                                                                            new DataColumn("Compress_size", Type.GetType("System.Int32"))
                                    });
                                    dt2.AcceptChanges();
                                    dt2.Rows.Add(1, srcBytes.Length, compressBytes.Length);
                                    dt2.AcceptChanges();

                                    // An existing RealDataSet is kept and the marker table is
                                    // appended to it.
                                    if (svrObject.RealDataSet == null)
                                    {
                                        svrObject.RealDataSet = new DataSet();
                                    }
                                    svrObject.RealDataSet.Tables.Add(dt2);
                                    // RealObject now carries the compressed bytes instead of the
                                    // DataSet.
                                    svrObject.RealObject = compressBytes;
                                }
                            }
                        }
                        #endregion
                        return svrObject;
                    }
                    catch (Exception err)
                    {
                        MethodErrLog(err, new object[] { className, methodName }, args);
                        return new ReturnObjectEx(null, err.Message);
                    }
                    finally
                    {
                        try
                        {
                            if (svrObject.RealObject != null)
                            {
                                svrObject.RealObject = null;
                            }
                            if (svrObject.RealDataSet != null)
                            {
                                svrObject.RealDataSet = null;
                            }
                        }
                        catch {}
                    }
                }
                return new ReturnObjectEx(null, "未找到请求的服务！[2]");
            }
            catch (Exception err)
            {
                // Errors outside the pool call, such as a null Pool, are returned without being
                // logged.
                return new ReturnObjectEx(null, "服务调用发生异常！ \n" + err.Message);
            }
        }
        #endregion
        /// <summary>
        /// Returning null gives this remoted object an unlimited lease, so the remoting lifetime
        /// service never disconnects it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
