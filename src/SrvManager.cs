/*
 * Tracks how busy each server component pool is and publishes the figures to a chart callback and
 * to a file on disk. SrvDaemon takes a table of IServerPool instances keyed by server name,
 * registers itself on each pool and seeds per-class statistics. StartDaemon then runs a background
 * loop that every 2 seconds rebuilds per-server usage under obj_lock, counts in-use instances per
 * method, shares the process working set out among them and rewrites the statistics file.
 * ShowSrvData and ExtSrvDaemon.ShowExtServer are blocking polling loops gated by a
 * ManualResetEvent that starts unset, so they deliver nothing until ResumeMe. ServerConfigure
 * loads settings from the executable's appSettings, and numeric settings never go below their
 * defaults. Defining DEBUG keeps the Debug.Print calls compiled in.
 */
#define DEBUG

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms.DataVisualization.Charting;
using Core.Mes.IBaseInterface;
using Core.Mes.Common;

namespace Core.Mes.ServerFrameWork
{
    /// <summary>
    /// 服务器统计信息定义
    /// </summary>
    [Serializable]
    public class SrvClassInfo
    {
        /// <summary>
        /// Statistics entry for a server, class or method, held in SrvDaemon's _srvClassManager and
        /// written to disk; names are stored upper-cased, and ClassName or MethodName stays empty
        /// for server-level or class-level entries.
        /// </summary>
        public string ServerName = "";
        public string ClassName = "";
        public string MethodName = "";
        public long TotalCalled = 0;
        /// <summary>
        /// Weight used to split the process working set; SrvDaemon sets it to 30 on creation, then
        /// moves it toward each new sample as an average weighted by the number of stored samples.
        /// </summary>
        public double AvgMemUsed = 10;
        /// <summary>
        /// Time-stamped memory samples, one appended per in-use instance per snapshot, trimmed to
        /// the newest 100.
        /// </summary>
        public LinkedList<SrvEventItem> SrvEvents = new LinkedList<SrvEventItem>();
    }
    /// <summary>
    /// 服务器实时和最大限流量定义值
    /// </summary>
    public class SrvUsedInfo
    {
        public string ServerName = "";
        public string ClassName = "";
        /// <summary>
        /// Sum over the server's components of MAX_INSTANCE, with 30 for a component that has none;
        /// recomputed from zero on each snapshot.
        /// </summary>
        public int MaxLimit = 0;        //容量阀值
        /// <summary>
        /// Number of in-use instances across all of this server's components at the last snapshot.
        /// </summary>
        public int CurrentUsed = 0;        //当前使用量值
        /// <summary>
        /// Upper-cased calling method of each in-use instance, rebuilt on each snapshot; repeats
        /// are kept, one per instance.
        /// </summary>
        public ArrayList CallingMethod = new ArrayList();
    }
    /// <summary>
    /// 服务器管理器定义
    /// </summary>
    public class SrvDaemon
    {
        /// <summary>
        /// Callback for ShowSrvData: the first list holds each server's current usage and the
        /// second its limit, with the same X index for a given server in both.
        /// </summary>
        public delegate void ShowSrvDataEvent(List<DataPoint> ps1,
            List<DataPoint> ps2);

        //事件同步化
        ManualResetEvent _RunningEvent = new ManualResetEvent(false);
        /// <summary>
        /// Serializes CreateMemSnap against the reads in ShowSrvData; WriteSrvData does not take
        /// this lock but locks the statistics table itself.
        /// </summary>
        Object obj_lock = new Object();

        /// <summary>
        /// Kept as a field so the next WriteSrvData call can close a stream left open by an earlier
        /// write.
        /// </summary>
        FileStream write_fs = null;
        /// <summary>
        /// Resolved against the working directory at construction; the folder is not created here,
        /// so if it is missing FileStream throws and WriteSrvData skips the write.
        /// </summary>
        string filePath = Environment.CurrentDirectory + @"\log\Daemon\";

        //定义服务器和服务器类实例池名单,Key为服务器实例的名称，Value为对应的服务器类实例池
        Hashtable HtAssemblyServer = null;

        //服务器类分布情况
        Hashtable _srvClassManager = new Hashtable();
        //服务器已使用量
        Hashtable _srvUsedManager = new Hashtable();

        //保存最近统计分析的时间
        DateTime PrevSnapTime = new DateTime(1900, 1, 1);

        /// <summary>
        /// Exposes the live table, not a copy, whose entries keep changing on the snapshot thread.
        /// </summary>
        public Hashtable SrvClassManager { get { return _srvClassManager; } }

        /// <summary>
        /// HtServers maps server names to IServerPool instances; null is accepted and leaves the
        /// daemon with nothing to monitor.
        /// </summary>
        public SrvDaemon(Hashtable HtServers)
        {
            HtAssemblyServer = HtServers;
            InitSrvDaemon();
        }

        /// <summary>
        /// Points each pool's srvDaemon back at this instance and pre-creates a class-level entry,
        /// key SERVER.CLASS, for each component.
        /// </summary>
        private void InitSrvDaemon()
        {
            if (HtAssemblyServer == null) return;
            foreach (string mesSrvName in HtAssemblyServer.Keys)
            {
                IServerPool p_server = (IServerPool)HtAssemblyServer[mesSrvName];
                p_server.srvDaemon = this;
                foreach (string m_clsName in p_server.HtComponent.Keys)
                {
                    GetSrvClsInfo(mesSrvName, m_clsName, "");
                }
            }
        }

        /// <summary>
        /// The key joins the trimmed, upper-cased names with dots and leaves out empty parts, so ("
        /// Erp ", "Order", "") gives ERP.ORDER. New entries start with AvgMemUsed 30 and no
        /// samples; the stored names are upper-cased but not trimmed. An existing entry is returned
        /// unchanged, so nothing is counted here, and null names throw.
        /// </summary>
        public SrvClassInfo GetSrvClsInfo(string serverName, string className, string methodName)
        {
            SrvClassInfo m_srvInfo = null;
            string serverPart = serverName.Trim().ToUpper();
            string classPart = string.IsNullOrEmpty(className.Trim().ToUpper()) ? "" : ("." + className.Trim().ToUpper());
            string methodPart = string.IsNullOrEmpty(methodName.Trim().ToUpper()) ? "" : ("." + methodName.Trim().ToUpper());
            string key = serverPart + classPart + methodPart;

            if (!_srvClassManager.ContainsKey(key))//第一次调用
            {
                m_srvInfo = new SrvClassInfo();
                m_srvInfo.ServerName = serverName.ToUpper();
                m_srvInfo.ClassName = className.ToUpper();
                m_srvInfo.AvgMemUsed = 30;
                m_srvInfo.TotalCalled = 0;
                m_srvInfo.MethodName = methodName.ToUpper();
                m_srvInfo.SrvEvents = new LinkedList<SrvEventItem>();
                _srvClassManager.Add(key, m_srvInfo);
            }
            else//第二次，则只要调用计数即可
            {
                m_srvInfo = (SrvClassInfo)_srvClassManager[key];
            }
            return m_srvInfo;
        }
        /// <summary>
        /// Snapshots run on their own background thread every 2 seconds. Nothing in this class
        /// stops that loop.
        /// </summary>
        public void StartDaemon()
        {
            // Each call starts one more loop thread; being a background thread, it does not keep
            // the process alive.
            Thread daemonThread = new Thread(DaemonResFunc);
            daemonThread.Name = "服务监控实时存档";
            daemonThread.IsBackground = true;
            daemonThread.Start();
        }
        public void SuspendMe()
        {
            // The next ShowSrvData pass blocks in WaitOne until ResumeMe is called.
            _RunningEvent.Reset();
        }
        public void ResumeMe()
        {
            // The event starts unset, so this must be called before ShowSrvData delivers any data.
            _RunningEvent.Set();
        }
        #region daemon and maind query data
        /// <summary>
        /// The snapshot runs first so the file holds the latest totals; an exception in either step
        /// is printed and the loop goes on after the 2-second pause.
        /// </summary>
        private void DaemonResFunc()
        {
            while (true)
            {
                try
                {
                    CreateMemSnap();
                    WriteSrvData(_srvClassManager);
                }
                catch (Exception e)
                {
                    Debug.Print(e.Message);
                }
                Thread.Sleep(2000);
            }
        }
        /// <summary>
        /// Rebuilds per-server usage and per-method counts from each pool's in-use instances, then
        /// shares the process working set out among the entries seen, plus MAIN for the host
        /// process.
        /// </summary>
        private void CreateMemSnap()
        {
            if (HtAssemblyServer == null) return;
            //write server using data
            lock (obj_lock)
            {
                // Every sample added in this run carries this single timestamp.
                PrevSnapTime = DateTime.Now;

                Process proc = Process.GetCurrentProcess();
                // Working set in MB, read from the process itself.
                double rootMem = (float)(proc.WorkingSet64 / 1024.0f / 1024.0f);
                proc.Dispose();
                // Sum of the AvgMemUsed weights of every in-use instance plus MAIN; the
                // denominator when rootMem is shared out.
                double subMem = 0;
                // Maps each key to the number of in-use instances seen in this run; only these
                // keys get new samples.
                Hashtable memCount = new Hashtable();

                foreach (string svcName in HtAssemblyServer.Keys)
                {
                    // A failure on one server is swallowed so the remaining servers are still
                    // counted.
                    try
                    {
                        SrvUsedInfo m_srvUinfo = null;
                        if (!_srvUsedManager.ContainsKey(svcName))
                        {
                            m_srvUinfo = new SrvUsedInfo();
                            m_srvUinfo.ServerName = svcName.ToUpper();
                            _srvUsedManager.Add(svcName, m_srvUinfo);
                        }
                        else
                        {
                            m_srvUinfo = (SrvUsedInfo)_srvUsedManager[svcName];
                            m_srvUinfo.CallingMethod.Clear();
                        }

                        // Holds the usage entry while its totals are reset and rebuilt from zero.
                        lock (_srvUsedManager[svcName])
                        {
                            m_srvUinfo.CurrentUsed = 0;
                            m_srvUinfo.MaxLimit = 0;
                            IServerPool p_server = (IServerPool)HtAssemblyServer[svcName];
                            foreach (string m_clsName in p_server.HtComponent.Keys)
                            {
                                Hashtable m_map = (Hashtable)p_server.HtComponent[m_clsName];
                                // A component without MAX_INSTANCE adds 30, so two components, one
                                // with limit 50 and one without, give MaxLimit 80.
                                m_srvUinfo.MaxLimit += m_map.Contains((int)ItemDetail.MAX_INSTANCE) ? (int)m_map[(int)ItemDetail.MAX_INSTANCE] : 30;

                                // Prefix for method-level keys, e.g. ERP.ORDER, extended below to
                                // ERP.ORDER.SAVE.
                                string btkey = svcName.ToUpper() + "." + m_clsName.ToUpper();

                                if (m_map != null)
                                {
                                    if (m_map.ContainsKey((int)ItemDetail.USED_INSTANCE) && m_map[(int)ItemDetail.USED_INSTANCE] != null)
                                    {
                                        ArrayList p_usearr = (ArrayList)m_map[(int)ItemDetail.USED_INSTANCE];
                                        // Each in-use instance counts once, whatever method it
                                        // runs.
                                        m_srvUinfo.CurrentUsed += p_usearr.Count;
                                        //calculate component memsize used
                                        foreach (IComponent ccomp in p_usearr)
                                        {
                                            //current resource for rank
                                            m_srvUinfo.CallingMethod.Add(ccomp.CallingMethod.ToUpper());
                                            //cache resource status
                                            //统计方法执行次数
                                            string key = btkey + "." + ccomp.CallingMethod.ToUpper();
                                            // TotalCalled grows by one for each in-use instance
                                            // found in each snapshot, so an instance busy across
                                            // three snapshots adds 3.
                                            SrvClassInfo sci = null;
                                            if (!_srvClassManager.ContainsKey(key))//第一次调用
                                            {
                                                sci = new SrvClassInfo();
                                                sci.ServerName = svcName.ToUpper();
                                                sci.ClassName = m_clsName.ToUpper();
                                                sci.MethodName = ccomp.CallingMethod.ToUpper();
                                                sci.TotalCalled = sci.TotalCalled == long.MaxValue ? 0 : sci.TotalCalled;    //防止总数超出整长类型的最大值
                                                sci.TotalCalled++;
                                                sci.AvgMemUsed = 30;
                                                _srvClassManager.Add(key, sci);
                                            }
                                            else//第二次，则只要调用计数即可
                                            {
                                                sci = (SrvClassInfo)_srvClassManager[key];
                                                // At long.MaxValue the count restarts at 1 instead
                                                // of overflowing.
                                                sci.TotalCalled = (sci.TotalCalled == long.MaxValue ? 0 : sci.TotalCalled) + 1;
                                            }

                                            // Both branches add the weight, so an entry with three
                                            // busy instances adds its AvgMemUsed three times to
                                            // subMem.
                                            if (!memCount.ContainsKey(key))
                                            {
                                                memCount.Add(key, 1);
                                                subMem += sci.AvgMemUsed;
                                            }
                                            else
                                            {
                                                memCount[key] = (int)memCount[key] + 1;
                                                subMem += sci.AvgMemUsed;
                                            }
                                        }
                                    }
                                }
                            }//end for               
                        }//end lock
                    }
                    catch { }//end try
                }//end for

                // MAIN represents the host process and gets one share in every snapshot.
                SrvClassInfo mainSci = null;
                if (!_srvClassManager.ContainsKey("MAIN"))//第一次调用
                {
                    mainSci = new SrvClassInfo();
                    mainSci.ServerName = "MAIN";
                    mainSci.AvgMemUsed = 30;
                    _srvClassManager.Add("MAIN", mainSci);
                }
                else
                {
                    mainSci = (SrvClassInfo)_srvClassManager["MAIN"];
                }

                // Added only when no pool entry already used the key MAIN, so MAIN is never
                // counted twice.
                if (!memCount.ContainsKey("MAIN"))
                {
                    memCount.Add("MAIN", 1);
                    subMem += mainSci.AvgMemUsed;
                }
                // Worked split: with rootMem 300 MB and only MAIN and one method entry, each
                // weighted 30 and seen once, subMem is 60 and avgmem is 30/60*300 = 150 MB; an
                // entry already holding 4 samples then averages to (30*4+150)/5 = 54.
                foreach (string key in memCount.Keys)
                {
                    lock (_srvClassManager[key])
                    {
                        // Runs once per in-use instance and adds one sample each time; each pass
                        // reads the AvgMemUsed that the previous pass just updated.
                        for (int mk = 0; mk < (int)memCount[key]; mk++)
                        {
                            //calculate avg memory used
                            long avgmem = (long)(((SrvClassInfo)_srvClassManager[key]).AvgMemUsed * 1.0 / subMem * rootMem);
                            LinkedList<SrvEventItem> p_linkedList = ((SrvClassInfo)_srvClassManager[key]).SrvEvents;
                            ((SrvClassInfo)_srvClassManager[key]).AvgMemUsed = (((SrvClassInfo)_srvClassManager[key]).AvgMemUsed * p_linkedList.Count + avgmem) / (p_linkedList.Count + 1);
                            SrvEventItem sv;
                            sv.dt = PrevSnapTime;
                            sv._memUsed = avgmem;
                            p_linkedList.AddLast(sv);
                            // Keeps only the newest 100 samples, which also caps how much history
                            // weighs in the running average.
                            if (p_linkedList.Count > 100)
                                p_linkedList.RemoveFirst();
                        }
                    }
                }
            }//end lock
        }
        /// <summary>
        /// Never returns and polls on the calling thread, so it needs a thread of its own. Each
        /// pass waits for ResumeMe, plots servers in name order at X = 0, 1, 2 and so on, and calls
        /// ssde outside the lock, so a slow callback does not hold up snapshots.
        /// </summary>
        public void ShowSrvData(ShowSrvDataEvent ssde)
        {
            while (true)
            {
                _RunningEvent.WaitOne();
                //like dot chart
                List<DataPoint> all_srvList = new List<DataPoint>();
                List<DataPoint> allmax_srvList = new List<DataPoint>();

                ArrayList sortlist = new ArrayList();
                // Read under the snapshot lock, so a snapshot in progress is never seen half built.
                lock (obj_lock)
                {
                    //按名称排序
                    foreach (string svc in _srvUsedManager.Keys)
                    {
                        sortlist.Add(svc);
                    }
                    // Sorting keeps each server at the same X position between calls as long as
                    // the set of servers does not change.
                    sortlist.Sort();
                    int i = 0;
                    foreach (string svc in sortlist)
                    {
                        SrvUsedInfo m_srvValueInfo = (SrvUsedInfo)_srvUsedManager[svc];

                        DataPoint p = new DataPoint();
                        p.SetValueXY(i, m_srvValueInfo.CurrentUsed);
                        // The tooltip shows the server name, a line break, then used/limit such as
                        // 3/80; both points carry the same text.
                        p.ToolTip = String.Format("{0}\n {1}/{2}", svc, m_srvValueInfo.CurrentUsed, m_srvValueInfo.MaxLimit);
                        p.LabelToolTip = svc;
                        all_srvList.Add(p);

                        DataPoint pm = new DataPoint();
                        pm.SetValueXY(i, m_srvValueInfo.MaxLimit);
                        pm.ToolTip = String.Format("{0}\n {1}/{2}", svc, m_srvValueInfo.CurrentUsed, m_srvValueInfo.MaxLimit);
                        pm.LabelToolTip = svc;
                        allmax_srvList.Add(pm);

                        i++;
                    }
                }

                //call back to main form
                if (ssde != null)
                {
                    ssde.Invoke(all_srvList, allmax_srvList);
                }
                //2.5 seconds per call
                Thread.Sleep(2500);
            }
        }
        #endregion 

        #region Serialize in hard drive
        /// <summary>
        /// Records go to DM_ServerUsed.tmp, which then replaces DM_ServerUsed.dat, so the .dat file
        /// is only replaced once the temporary file is complete. Each record is an 8-byte length
        /// from BitConverter, in machine byte order, followed by that many bytes from
        /// Utility.SerializeAndCompressObject. Any failure is swallowed.
        /// </summary>
        private void WriteSrvData(Hashtable srv)
        {
            String sReadFile = Path.Combine(filePath, "DM_ServerUsed.tmp");
            string sWriteFile = Path.Combine(filePath, "DM_ServerUsed.dat");

            //下面是写文件
            if (write_fs != null)
            {
                write_fs.Close();
            }
            lock (srv)
            {
                try
                {
                    write_fs = new FileStream(sReadFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                    write_fs.Seek(0, SeekOrigin.Begin); // 移动指针到文件开头
                    // Truncation is needed because OpenOrCreate keeps the existing bytes of a file
                    // that is already there.
                    write_fs.SetLength(0);
                    foreach (SrvClassInfo srvClass in srv.Values)
                    {
                        byte[] vData = Utility.SerializeAndCompressObject(srvClass);
                        long vDataSize = vData.GetLongLength(0);

                        byte[] head_dataSize = BitConverter.GetBytes(vDataSize);
                        write_fs.Write(head_dataSize, 0, head_dataSize.GetLength(0));
                        write_fs.Write(vData, 0, vData.GetLength(0));
                    }
                    write_fs.Flush();
                    write_fs.Close();

                    if (File.Exists(sWriteFile))
                    {
                        File.Delete(sWriteFile);
                    }
                    File.Move(sReadFile, sWriteFile);
                }
                catch { }
                finally
                {
                    if (write_fs != null)
                        write_fs.Close();
                }
            }//end lock
        }
        #endregion
    }
    /// <summary>
    /// Pausable loop for refreshing information on external servers; it starts paused.
    /// </summary>
    public class ExtSrvDaemon
    {
        //外部服务器记录或者路由
        public delegate void ShowExtSrvEvent();
        /// <summary>
        /// Starts unset, so ShowExtServer blocks until ResumeMe is called.
        /// </summary>
        ManualResetEvent _RunningEvent = new ManualResetEvent(false);
        /// <summary>
        /// Never returns; while resumed, fires the callback every 5 seconds on the calling thread.
        /// </summary>
        public void ShowExtServer(ShowExtSrvEvent sese)
        {
            while (true)
            {
                _RunningEvent.WaitOne();
                if (sese != null)
                {
                    sese.Invoke();
                }
                //5 seconds per call
                Thread.Sleep(5000);
            }
        }

        public void SuspendMe()
        {
            _RunningEvent.Reset();
        }

        public void ResumeMe()
        {
            _RunningEvent.Set();
        }
    }
    /// <summary>
    /// Settings are read once, at construction, from the executable's appSettings; a numeric
    /// setting that is missing, unparsable or below its default takes the default.
    /// </summary>
    [Serializable]
    public class ServerConfigure
    {
        public ExtSrvDaemon.ShowExtSrvEvent ssc_event = null;

        /// <summary>
        /// The constructor replaces this with a random value seeded from a new Guid's hash, so each
        /// instance gets its own value.
        /// </summary>
        private int _magicID = 64206;    //local host id (random in 32bit)
        public int MAGIC_ID { get { return _magicID; } }
        public int PreserveSystemMemory = 500;
        public string MainServerIP = "";
        public string MainServerPort = "";
        public string ExtServers = "";
        public string Debug = "false";
        public int CompressThreshold = 100;
        public int MethodTime = 30;
        public int MemoryMaxSize = 1000;
        public string ConfigFilePath = "";                      //configure file path
        public string MESDB = "";
        public string ServerPort = "";
        public string UserTableSpace = "";
        public int CheckPassword = 0;
        public int CheckIpRule = 0;
        private string _masterServer = "";
        public string MasterServer
        {
            get { return _masterServer; }
            // The handler fires only when the value actually changes, and only after the field is
            // updated, so a handler that reads MasterServer sees the new value.
            set
            {
                if (_masterServer != value)
                {
                    _masterServer = value;
                    if (OnMasterServerChanged != null)
                    {
                        OnMasterServerChanged(_masterServer);
                    }
                }
            }
        }
        public double PriorityFactor = 1.0;
        public InvokeCallback OnMasterServerChanged = null;
        public ServerConfigure()
        {
            MainServerIP = ReadConfigure("ServerIP");
            // MainServerPort and ServerPort are both read from the ServerPort setting.
            MainServerPort = ReadConfigure("ServerPort");
            ExtServers = ReadConfigure("RemoteServerUrl");
            // Lower-cased; a missing key gives an empty string.
            Debug = ReadConfigure("Debug").ToLower();
            MESDB = ReadConfigure("MESDB");
            ServerPort = ReadConfigure("ServerPort");
            UserTableSpace = ReadConfigure("UserTableSpace");
            ConfigFilePath = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None).FilePath;
            _magicID = new Random(Guid.NewGuid().GetHashCode()).Next();
            // Numeric reads are floored at their default: CompressThreshold "50" becomes 100,
            // while "200" stays 200.
            CompressThreshold = ReadConfigure("CompressThreshold", 100);
            PriorityFactor = ReadConfigure("PriorityFactor", 1.0);
            MethodTime = ReadConfigure("MethodTime", 30);
            MemoryMaxSize = ReadConfigure("MemoryMaxSize", 1000);
            PreserveSystemMemory = ReadConfigure("PreserveSysMem", 500);
            CheckPassword = ReadConfigure("CheckPassword", 0);
            CheckIpRule = ReadConfigure("CheckIpRule", 0);
        }

        #region Extern method
        /// <summary>
        /// 读取配置文件
        /// </summary>
        /// <param name="ItemName">配置项的Key</param>
        private string ReadConfigure(String ItemName)
        {
            try
            {
                // Each call opens the configuration file again. A missing key makes
                // Settings[ItemName] null, so the access throws and the catch returns an empty
                // string; values are trimmed.
                return System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None).AppSettings.Settings[ItemName].Value.ToString().Trim();
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Returns the parsed setting, but never less than default_value: with a default of 0, "-5"
        /// gives 0, and empty or non-numeric text gives the default.
        /// </summary>
        private int ReadConfigure(String ItemName, int default_value)
        {
            int iValue = default_value;
            try
            {
                string strValue = ReadConfigure(ItemName);
                int parsed;
                if (!string.IsNullOrEmpty(strValue) && int.TryParse(strValue, out parsed))
                {
                    iValue = parsed < default_value ? default_value : parsed;
                }
                return iValue;
            }
            catch { }
            return iValue;
        }

        /// <summary>
        /// The same floor rule for doubles: PriorityFactor "0.5" gives 1.0. TryParse here uses the
        /// current culture's number format.
        /// </summary>
        private double ReadConfigure(String ItemName, double default_value)
        {
            double iValue = default_value;
            try
            {
                string strValue = ReadConfigure(ItemName);
                double parsed;
                if (!string.IsNullOrEmpty(strValue) && double.TryParse(strValue, out parsed))
                {
                    iValue = parsed < default_value ? default_value : parsed;
                }
                return iValue;
            }
            catch { }
            return iValue;
        }
        #endregion
    }
}
