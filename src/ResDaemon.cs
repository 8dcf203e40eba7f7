/*
 * Samples this process's working set and CPU share, stores them in fixed 16-byte per-second slots
 * of one binary file per day under log\Daemon, and reads those files back into tables and chart
 * points. StartDaemon runs a background thread that writes a record about once a second until
 * Dispose sets the disposed flag, and WriteResData moves to a new day's file under lockObj.
 * DaemonResData reads a time window through a separate read stream that getFile switches per day.
 * ShowResData loops forever, gated by a ManualResetEvent that SuspendMe and ResumeMe toggle, and
 * passes a sliding window of points to a callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

using System.Data;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace Core.Mes.ServerFrameWork
{
    public class ResDaemon : IDisposable
    {
        private bool disposed = false;
        /// <summary>
        /// This path is taken from the current directory when the object is built. Every day's file
        /// is DM_yyyyMMdd.dat in this folder.
        /// </summary>
        private string filePath = Environment.CurrentDirectory + "\\log\\Daemon\\";
        #region 性能监控
        public void GetMemoryUsed(out double MemUsedMB, out double CpuUsed, out DateTime curTime)
        {
            Process p = Process.GetCurrentProcess();       //返回与本元素进程关联的进程组件。

            // WorkingSet64 bytes divided by 1048576 gives megabytes, e.g. 104857600 bytes gives
            // 100.
            MemUsedMB = p.WorkingSet64 / (1024f * 1024f);

            curTime = DateTime.Now;

            // The first call only records a baseline and reports 0% CPU; a zero prevCpuTime marks
            // that state.
            if (prevCpuTime == TimeSpan.Zero)
            {
                CpuUsed = 0;
                prevTime = curTime;
                prevCpuTime = p.TotalProcessorTime;
            }
            else
            {
                double elapsedTime;

                elapsedTime = (curTime - prevTime).Duration().TotalMilliseconds;

                double rr;
                TimeSpan now = p.TotalProcessorTime;
                rr = (now - prevCpuTime).TotalMilliseconds;
                // CPU time used since the previous call, divided by the wall time elapsed and by
                // the core count, as a percentage. For example, 500 ms of CPU over 1000 ms on 4
                // cores gives 12.5.
                CpuUsed = rr / elapsedTime / Environment.ProcessorCount * 100;

                prevCpuTime = now;
                prevTime = curTime;
            }
            p.Dispose();
        }

        /// <summary>
        /// These fields persist between calls, and every call to GetMemoryUsed replaces them. Calls
        /// from any thread therefore share one measuring interval.
        /// </summary>
        TimeSpan prevCpuTime = TimeSpan.Zero;
        DateTime prevTime = DateTime.Now;

        public void GetSysFreeMem(out double FreeMemMB)
        {
            SystemInfo syif = new SystemInfo();
            // The available-memory figure is divided by 1024 twice.
            FreeMemMB = syif.MemoryAvailable / 1024 / 1024;
        }
        #endregion

        #region 资源记录守护进程
        public void StartDaemon()
        {
            // A background thread, so it never keeps the process alive; its loop ends at Dispose.
            Thread th = new Thread(DaemonResFunc);
            th.Name = "资源监控实时存档";
            th.IsBackground = true;
            th.Start();
        }
        FileStream daemon_fs = null;
        private void DaemonResFunc()
        {
            DateTime curDate;

            double MemUsed = 0;
            double CpuUsed = 0;
            // This sample only sets the CPU baseline, so the first record written holds a measured
            // CPU share instead of 0.
            GetMemoryUsed(out MemUsed, out CpuUsed, out curDate);

            bool isExist = System.IO.Directory.Exists(filePath);
            if (!isExist)
            {
                System.IO.Directory.CreateDirectory(filePath);
            }
            string finame = System.IO.Path.Combine(this.filePath, "DM_" + curDate.ToString("yyyyMMdd") + ".dat");
            // FileShare.Read lets DaemonResData's read stream open the same file meanwhile.
            // OpenOrCreate keeps slots already written for that day.
            daemon_fs = new System.IO.FileStream(finame, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);

            // Dispose sets disposed. The loop checks it only once per pass, so it can run for up
            // to a second after that.
            while (!disposed)
            {
                // On the first pass prev_WriteFileDate is still in 2000, so WriteResData closes
                // the stream opened above and reopens the same day's file.
                WriteResData(filePath, daemon_fs);
                System.Threading.Thread.Sleep(1000);
            }
        }

        //资源记录
        object lockObj = new object();

        /// <summary>
        /// These start in 2000 so the first date comparison in WriteResData and getFile always
        /// differs and forces a file to be opened.
        /// </summary>
        DateTime prev_WriteFileDate = new DateTime(2000, 1, 1);
        DateTime prev_ReadFileDate = new DateTime(2000, 1, 1);

        private void WriteResData(string _filePath, FileStream fs)
        {
            // WriteResData is the only method that takes lockObj.
            lock (lockObj)
            {
                try
                {
                    string finame = "";

                    DateTime curDate;

                    double MemUsed = 0;
                    double CpuUsed = 0;
                    GetMemoryUsed(out MemUsed, out CpuUsed, out curDate);

                    //文件名要统一为： DM_yyyyMMdd.dat
                    //1秒钟记录1次资源记录
                    //先一个当天的文件就ok，要不在一个目录下太多文件不利于读文件

                    //每天一个文件用于存放用于记录资源消耗情况的数据
                    if (prev_WriteFileDate.Date != curDate.Date)
                    {
                        if (fs != null)
                        {
                            fs.Close();
                        }

                        bool isExist = System.IO.Directory.Exists(_filePath);
                        if (!isExist)
                        {
                            System.IO.Directory.CreateDirectory(_filePath);
                        }
                        finame = System.IO.Path.Combine(_filePath, "DM_" + curDate.ToString("yyyyMMdd") + ".dat");

                        {
                            daemon_fs = new System.IO.FileStream(finame, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
                        }
                    }

                    //每秒一个记录，记录位置由时、分、秒决定，记录内容为占用内存数、CPU数

                    //数据的二进制格式保存，每个记录16个字节
                    //总文件的大小：16*86400=1350kb
                    try
                    {

                        // Each second of the day owns a fixed 16-byte slot: an 8-byte memory
                        // double, then an 8-byte CPU double. For example, 01:02:03 is second 3723,
                        // so the offset is 59568. A full day is 16*86400 = 1382400 bytes.
                        int pos = 16 * (curDate.Hour * 60 * 60 + curDate.Minute * 60 + curDate.Second);
                        byte[] bts1 = BitConverter.GetBytes(MemUsed);
                        byte[] bts2 = BitConverter.GetBytes(CpuUsed);
                        daemon_fs.Seek(pos, SeekOrigin.Begin);
                        daemon_fs.Write(bts1, 0, bts1.GetLength(0));
                        daemon_fs.Write(bts2, 0, bts2.GetLength(0));
                        daemon_fs.Flush();

                        // This is updated only after a successful write, so a failed write makes
                        // the next call close and reopen the file.
                        prev_WriteFileDate = curDate;
                    }
                    catch (Exception exp)
                    {
                        // Write errors only go to debug output, and the daemon loop keeps running.
                        System.Diagnostics.Debug.Print(exp.Message);
                    }

                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// Only the read side uses this stream, and lockObj does not guard it. It stays open
        /// between calls and is reused while the day is unchanged.
        /// </summary>
        FileStream read_fs = null;
        //读取一段时间资源
        public DataTable DaemonResData(DateTime curDate, int count, int interval)
        {
            // Values below 1 are raised to 1, so at least one time is tried.
            if (count < 1) count = 1;
            if (interval < 1) interval = 1;
            // For example, curDate 12:00:10 with count 3 and interval 2 starts at 12:00:06 and
            // yields 12:00:06, 12:00:08 and 12:00:10.
            DateTime starttime = curDate.AddSeconds(-1 * (count - 1) * interval);
            DateTime sdate = starttime.Date;
            string finame = System.IO.Path.Combine(filePath, "DM_" + curDate.ToString("yyyyMMdd") + ".dat");
            DataTable tb2 = new DataTable();
            tb2.Columns.Add("Time", typeof(System.DateTime));
            tb2.Columns.Add("MemUsed", typeof(double));
            tb2.Columns.Add("CpuUsed", typeof(double));
            tb2.Columns.Add("EMPTY", typeof(int));//是否是空的

            do
            {
                // getFile switches read_fs when the window crosses midnight. A time whose day file
                // does not exist adds no row at all.
                getFile(starttime);
                if (read_fs != null)
                {
                    double MemUsed = 0;
                    double CpuUsed = 0;
                    byte[] bts1 = new byte[8];
                    byte[] bts2 = new byte[8];
                    try
                    {
                        // This uses the same slot layout as WriteResData. Reading at or past the
                        // end of the file leaves the unread bytes of the new buffers at zero.
                        read_fs.Seek((starttime.Hour * 60 * 60 + starttime.Minute * 60 + starttime.Second) * 16, SeekOrigin.Begin);

                        read_fs.Read(bts1, 0, 8);
                        read_fs.Read(bts2, 0, 8);
                        MemUsed = BitConverter.ToDouble(bts1, 0);
                        CpuUsed = BitConverter.ToDouble(bts2, 0);
                    }
                    catch
                    {

                    }
                    DataRow tr = tb2.NewRow();
                    tr[0] = starttime;
                    tr[1] = MemUsed;
                    tr[2] = CpuUsed;
                    // Memory near zero marks a slot never written, and that row gets EMPTY 0. It
                    // repeats the previous row's values only if that row held real data, so only
                    // the first of several consecutive gaps is filled; later ones stay at 0.
                    if (MemUsed < 0.00001)
                    {
                        tr[3] = 0;
                        if (tb2.Rows.Count > 0 && (int)tb2.Rows[tb2.Rows.Count - 1][3] == 1)
                        {
                            tr[1] = tb2.Rows[tb2.Rows.Count - 1][1];
                            tr[2] = tb2.Rows[tb2.Rows.Count - 1][2];
                        }
                    }
                    else
                    {
                        tr[3] = 1;
                    }

                    tb2.Rows.Add(tr);

                }
                starttime = starttime.AddSeconds(interval);
            }
            while (starttime <= curDate);
            tb2.AcceptChanges();
            return tb2;
        }
        //读取文件类
        private void getFile(DateTime cur_Date)
        {
            string finame = System.IO.Path.Combine(filePath, "DM_" + cur_Date.ToString("yyyyMMdd") + ".dat");

            // On the same day, it opens the file only if no stream is open, which picks up a file
            // created after an earlier miss. On a new day, it closes the old stream and leaves
            // read_fs null if the new file is missing.
            if (cur_Date.Date == prev_ReadFileDate.Date)
            {
                if (read_fs == null && File.Exists(finame))
                {
                    // FileShare.ReadWrite allows the daemon's write stream on the same file to
                    // stay open.
                    read_fs = new System.IO.FileStream(finame, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                }
            }
            else
            {
                if (read_fs != null)
                {
                    read_fs.Close();
                }
                read_fs = null;
                if (File.Exists(finame))
                {
                    read_fs = new System.IO.FileStream(finame, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                }
            }
            prev_ReadFileDate = cur_Date;
        }


        //显示资源信息
        ManualResetEvent _RunningEvent = new ManualResetEvent(false);
        /// <summary>
        /// Blocks ShowResData at its next WaitOne. The event starts reset, so ShowResData waits
        /// until ResumeMe is called.
        /// </summary>
        public void SuspendMe()
        {
            _RunningEvent.Reset();
        }

        public void ResumeMe()
        {
            _RunningEvent.Set();
        }


        public delegate void ShowResDataEvent(List<DataPoint> ps1, List<DataPoint> ps2);
        /// <summary>
        /// Never returns, so it needs its own thread. Each pass reads the latest window and hands
        /// the updated point lists to srde.
        /// </summary>
        public void ShowResData(Chart ctl_chart, ShowResDataEvent srde)
        {
            while (true)
            {
                _RunningEvent.WaitOne();
                //图表
                List<DataPoint> ps1 = new List<DataPoint>();
                List<DataPoint> ps2 = new List<DataPoint>();

                // Series 0 is copied as memory and series 1 as CPU into new lists, which the
                // callback later receives.
                if (ctl_chart.Series[0].Points.Count > 0)
                {
                    foreach (DataPoint p in ctl_chart.Series[0].Points)
                    {
                        ps1.Add(p);
                    }
                }
                if (ctl_chart.Series[1].Points.Count > 0)
                {
                    foreach (DataPoint p in ctl_chart.Series[1].Points)
                    {
                        ps2.Add(p);
                    }
                }


                int interval = 2000;
                // The window ends one second before now. For example, at 12:10:00 the 100 points
                // two seconds apart run from 12:06:41 to 12:09:59.
                DataTable tb = DaemonResData(DateTime.Now.AddSeconds(-1), 100, interval / 1000);


                if (ps1 != null && ps1.Count > 0 && tb.Rows.Count > 0)
                {
                    // If the new window starts before the oldest held point, for example after the
                    // clock moved back, both lists are cleared and rebuilt.
                    if (((DateTime)tb.Rows[0][0]).CompareTo((DateTime)ps1[0].Tag) < 0)
                    {
                        ps1.Clear();
                        ps2.Clear();
                    }
                }

                // With no points held, every table row becomes a point. Tag keeps the row time for
                // the comparisons above and below.
                if (ps1.Count == 0)
                {
                    foreach (DataRow dr in tb.Rows)
                    {
                        DataPoint dp1 = new DataPoint();
                        dp1.SetValueXY((DateTime)dr[0], (double)dr[1]);
                        dp1.Tag = (DateTime)dr[0];
                        ps1.Add(dp1);

                        DataPoint dp2 = new DataPoint();
                        dp2.SetValueXY((DateTime)dr[0], (double)dr[2]);
                        dp2.Tag = (DateTime)dr[0];
                        ps2.Add(dp2);

                    }
                }
                else
                {
                    // Only rows newer than the last held point's time, formatted to the second,
                    // are taken, in time order.
                    string strUpdDate = ((DateTime)ps1[ps1.Count - 1].Tag).ToString("yyyy-MM-dd HH:mm:ss");
                    DataRow[] trs = tb.Select(string.Format("TIME > CONVERT( '{0}','System.DateTime')", strUpdDate), "TIME");

                    foreach (DataRow dr in trs)
                    {
                        DataPoint dp1 = new DataPoint();
                        dp1.SetValueXY((DateTime)dr[0], (double)dr[1]);
                        dp1.Tag = (DateTime)dr[0];
                        ps1.Add(dp1);

                        DataPoint dp2 = new DataPoint();
                        dp2.SetValueXY((DateTime)dr[0], (double)dr[2]);
                        dp2.Tag = (DateTime)dr[0];
                        ps2.Add(dp2);

                        // Each appended point drops the oldest one, so the list keeps the length
                        // it had before this pass.
                        ps1.RemoveAt(0);
                        ps2.RemoveAt(0);
                    }
                }

                if (srde != null)
                {
                    // The callback gets the new lists; this method never writes them back to the
                    // chart.
                    srde(ps1, ps2);
                }

                // Waits for the sample spacing, so each pass usually adds about one point.
                System.Threading.Thread.Sleep(interval);

            }
        }
        #endregion


        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Streams are closed only on the first call; later calls do nothing. The daemon loop
            // sees disposed on its next check.
            if (!this.disposed)
            {
                if (daemon_fs != null)
                {
                    daemon_fs.Close();
                }

                if (read_fs != null)
                {
                    read_fs.Close();
                }

                disposed = true;
            }
        }
    }
}
