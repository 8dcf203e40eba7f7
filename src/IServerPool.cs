/*
 * Keeps per-class pools of IComponent instances, keyed by full class name. LoadAllClass and
 * LoadClass fill the idle lists up to each class's minimum. HandleMethod borrows an instance
 * through searchObject, invokes the named public method by reflection, and gives the instance back
 * through realeasObject. searchObject and realeasObject both lock the class's table while moving
 * instances between the idle and busy lists. Dispose disposes both lists, and GetFileKey computes
 * MD5 and SHA-256 digests of a file.
 */
using System;
using System.Collections;
using System.Reflection;
using System.IO;
using Core.Mes.IBaseInterface;

namespace Core.Mes.ServerFrameWork
{
    /// <summary>
    /// IServerPool 的摘要说明。
    /// </summary>

    public class IServerPool : MarshalByRefObject, IServerBase
    {
        /// <summary>
        /// Given to each component as OwnObjects at creation; HandleMethod replaces it per call
        /// when a list is passed.
        /// </summary>
        private ArrayList _objects = null; //临时列表
        private Hashtable _dbManager = null; //数据库列表
        private Hashtable _htServiceKeys = null; //服务授权列表
        /// <summary>
        /// Each value is a Hashtable holding: key 0 the idle instance list, USED_INSTANCE the busy
        /// list, MAX_INSTANCE the maximum, 3 the minimum and 4 the database name.
        /// </summary>
        private Hashtable _htComponent = new Hashtable(); // 本地服务列表
        /// <summary>
        /// While null, RequestServerResource creates nothing and searchObject falls back to
        /// creating instances directly.
        /// </summary>
        private SrvDaemon _srvDaemon = null;     //服务管家
        private Hashtable _htExtServer = null;// 外部服务配置列表
        private ServerConfigure _servConf = null;

        private Assembly assembly = null;

        string _serverName = "";
        string _assemblyName = "";

        /// <summary>
        /// Always null.
        /// </summary>
        public string Description { get { return null; } }
        public ArrayList OwnObjects
        {
            get { return _objects; }
            set { _objects = value; }
        }
        public Hashtable DBManagerList
        {
            get { return _dbManager; }
            set { _dbManager = value; }
        }

        public Hashtable HTServiceKeys
        {
            get { return _htServiceKeys; }
            set { _htServiceKeys = value; }
        }

        public Hashtable HtComponent
        {
            get { return _htComponent; }
            set { _htComponent = value; }
        }


        public SrvDaemon srvDaemon
        {
            get { return _srvDaemon; }
            set { _srvDaemon = value; }
        }
        public Hashtable HtExtServer
        {
            get { return _htExtServer; }
            set { _htExtServer = value; }
        }
        public ServerConfigure ServerConfig
        {
            get { return _servConf; }
            set { _servConf = value; }
        }
        public void Dispose()
        {
            System.Collections.IEnumerator enumerator = HtComponent.GetEnumerator();

            while (enumerator.MoveNext())
            {
                try
                {
                    DictionaryEntry myEntry = (DictionaryEntry)enumerator.Current;

                    // Both the idle and the busy instances of each class are disposed; an error
                    // for one class is swallowed and the loop moves on.
                    DisposeClass((Hashtable)myEntry.Value, 0);
                    DisposeClass((Hashtable)myEntry.Value, (int)ItemDetail.USED_INSTANCE);
                }
                catch { }
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="ht"></param>
        /// <param name="index"></param>
        private void DisposeClass(Hashtable ht, int index)
        {
            try
            {
                // A missing list gives null, and the resulting NullReferenceException is
                // swallowed; each Dispose failure is swallowed too, so the rest of the list is
                // still disposed.
                ArrayList componentList = ht[index] as ArrayList;
                for (int i = 0; i < componentList.Count; i++)
                {
                    try
                    {
                        // 立即释放
                        ((IComponent)componentList[i]).Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// 读取一个DLL文件，并把里面的所有类中继承了IComponent接口的类进行动态加载
        /// 成功返回true
        /// </summary>
        /// <param name="dll_file"></param>
        /// <param name="dbName"></param>
        /// <returns></returns>
        public bool LoadAllClass(String dll_file, String dbName)
        {
            // 如果文件不存在则返回
            if (!File.Exists(dll_file))
                return false;

            try
            {
                // Assembly.LoadFile requires an absolute path and throws on a relative one; that,
                // or a type-load error from GetTypes, makes the method return false.
                assembly = Assembly.LoadFile(dll_file);
                Type[] ts = assembly.GetTypes();
                foreach (Type t in ts)
                {
                    // Abstract classes also pass IsSubclassOf and reach LoadClass, where
                    // CreateInstance fails and the error is only printed.
                    if (t.IsClass && t.IsSubclassOf(typeof(IComponent)))
                    {
                        LoadClass(t, dbName);
                    }
                }

                // Returns true even when classes failed inside LoadClass, because LoadClass
                // handles its own errors.
                return true;
            }
            catch
            {
       
                return false;
            }
        }
        public void LoadClass(Type moduleType, String dataBaseName)
        {
            try
            {
                // This full name is the pool key that callers must pass as className.
                string className = moduleType.FullName;

                IComponent component = (IComponent)Activator.CreateInstance(moduleType);
                component.DBName = dataBaseName;
                component.DBManagerList = this.DBManagerList;
                component.HTServiceKeys = this.HTServiceKeys;
                component.ServerConfig = ServerConfig;
                component.OwnObjects = _objects;


                // The limits are read from the first instance.
                Int32 maxValue = component.maxValue;
                Int32 minValue = component.minValue;


                Hashtable clsType = (Hashtable)HtComponent[className];
                if (clsType == null)
                {
                    clsType = new Hashtable();
                    HtComponent.Add(className, clsType);
                }

                // Keys are boxed ints, so the enum is cast; an enum-typed key would not equal the
                // int key.
                ArrayList nonBusy = clsType[0] as ArrayList;
                if (nonBusy == null)
                {
                    nonBusy = new ArrayList();
                    clsType.Add(0, nonBusy);
                }

                ArrayList busy = clsType[(int)ItemDetail.USED_INSTANCE] as ArrayList;
                if (busy == null)
                {
                    busy = new ArrayList();
                    clsType.Add((int)ItemDetail.USED_INSTANCE, busy);
                }

                nonBusy.Add(component); //添加一个对象

                // The minimum is clamped to 1 and the loop adds minValue - 1 more instances;
                // minValue 3 yields three idle instances and minValue 0 yields one.
                if (minValue < 1) minValue = 1;
                for (int i = 0; i < minValue - 1; i++)
                {
                    IComponent componentn = (IComponent)Activator.CreateInstance(moduleType);
                    componentn.DBName = dataBaseName;
                    componentn.DBManagerList = this.DBManagerList;
                    componentn.HTServiceKeys = this.HTServiceKeys;
                    componentn.ServerConfig = ServerConfig;
                    componentn.OwnObjects = _objects;

                    nonBusy.Add(componentn); //添加一个对象
                }

                // Hashtable.Add throws ArgumentException for an existing key. A second LoadClass
                // for the same class therefore adds its new instances to the idle list, then stops
                // here; the catch prints the message and the first limits stay.
                clsType.Add((int)ItemDetail.MAX_INSTANCE, maxValue);
                clsType.Add(3, minValue);
                clsType.Add(4, dataBaseName);

            }
            catch (Exception err)
            {
                // Errors only go to the console; the caller is not told.
                Console.WriteLine(err.Message);
            }
        }


        public string ServerName
        {
            get { return _serverName; }
            set { _serverName = value; }
        }
        public string AssemblyName
        {
            get { return _assemblyName; }
            set { _assemblyName = value; }
        }
        /// <summary>
        /// The result must be exactly a ReturnObject; a derived type, a void method's null or any
        /// other value comes back wrapped with code 10005.
        /// </summary>
        public ReturnObject HandleMethod(string className, string methodName, object[] args, ArrayList _objs = null)
        {
            Result _result = searchObject(className, methodName);


            // Code 10003 when the class has no pool.
            if (_result.status.Equals("Error"))
            {
                return new ReturnObject(null, 10003, "未找到请求的服务！[1]");
            }

            // 如果所请求的类库没有脱机同时任然同时请求同一对象数量,或队列超过最大值时
            if (_result.status.Equals("Wait"))
            {
                // j runs from 1 to 30 with a 100 ms sleep each, about three seconds in all; at j
                // 31 the call returns busy code 10001.
                int j = 1;
                while (_result.status.Equals("Wait"))
                {
                    if (j++ > 30)
                    {
                        //系统繁忙，请稍后重试
                        return new ReturnObject(null, 10001, "服务正忙，请稍后再试！");
                    }
                    System.Threading.Thread.Sleep(100);
                    _result = searchObject(className, methodName);
                }
            }

            Type componentType = _result.obj.GetType();
            IComponent obj = (IComponent)_result.obj;
            obj.CallingMethodStartTime = DateTime.Now;
            obj.CallingClass = componentType.FullName;
            obj.CallingMethod = methodName;
            // A list passed by the caller replaces the pool-wide list on this instance for this
            // call.
            obj.OwnObjects = _objs ?? _objects;

            MethodInfo method = null;
            try
            {
                // Name-only lookup of public methods; overloads throw AmbiguousMatchException, and
                // the instance is released before rethrowing so it does not stay in the busy list.
                method = componentType.GetMethod(methodName);
            }
            catch
            {
                // 方法名不唯一时也把对象返还给对象池
                realeasObject(className, obj);
                throw;
            }

            object res;

            // Every path from here releases the instance once before the result type is checked.
            if (method == null)
            {
                res = new ReturnObject(null, 10002, string.Format("调用的方法不存在，请检查方法名是否正确！\nServerName=[{0}]\nMethod=[{1}]", className, methodName));
            }
            else
            {
                try
                {
                    // Invoke wraps the method's exceptions in TargetInvocationException, so the
                    // inner message is used; wrong arguments throw ArgumentException without an
                    // inner exception, and its own message is used.
                    res = method.Invoke(obj, args);
                }
                catch (Exception e)
                {
                    // A null DBManager on the instance is reported as code 20000, whatever the
                    // actual exception.
                    if (obj.DBManager == null)
                    {
                        res = new ReturnObject(null, 20000, "数据库链接不存在！ 请检查服务器链接配置[DBManager]");
                    }
                    else
                    {
                        res = new ReturnObject(null, (e.InnerException ?? e).Message);
                    }
                }
            }

            // 把调用结果返回给客户端
            // 对象安全的返还给对象池
            realeasObject(className, obj);


            // 如果没有按照返回类型返回结果则返回错误！
            if (res != null && res.GetType().Equals(typeof(ReturnObject)))
                return (ReturnObject)res;
            else
                return new ReturnObject(res, 10005, "未按指定的类型定义返回值！");
        }
        /// <summary>
        /// ExtendAPI共用服务调用
        /// </summary>
        /// <param name="className">服务实例</param>
        /// <param name="methodName">方法名称</param>
        /// <param name="args">参数</param>
        /// <returns></returns>
        public ReturnObject HandleMethodEx(string className, string methodName, object[] args, ArrayList _objs)
        {
            // Public form that Dispatcher calls through reflection; here the list argument is
            // required.
            return this.HandleMethod(className, methodName, args, _objs);
        }
        private IComponent RequestServerResource(string className, string methodName)
        {
            if (srvDaemon == null)
                return null;
            //方法执行前内存预警
            string serverName = this.ServerName.Trim().ToUpper();
            // Key is SERVERNAME.CLASS.METHOD in upper case, with empty parts and their dots left
            // out: server mes, class Shop.Order and method Get give MES.SHOP.ORDER.GET. A null
            // className or methodName throws on Trim.
            string _className = string.IsNullOrEmpty(className.Trim()) ? "" : "." + className.Trim().ToUpper();
            string _methodName = string.IsNullOrEmpty(methodName.Trim()) ? "" : "." + methodName.Trim().ToUpper();

            string key = serverName + _className + _methodName;
            // Estimated need, 30 when the daemon has no history for this key.
            double avgUsed = 30; //默认30MB

            if (srvDaemon.SrvClassManager.ContainsKey(key))
            {
                SrvClassInfo srvClsInfo = (SrvClassInfo)srvDaemon.SrvClassManager[key];
                avgUsed = srvClsInfo.AvgMemUsed;
            }
            SystemInfo mo = new SystemInfo();
            // Creation is refused when free memory minus the estimate falls below
            // PreserveSystemMemory. Example, after scaling: 2048 free, need 30 and reserve 2000
            // leave 2018, which is enough, while a reserve of 2100 returns null.
            if ((mo.MemoryAvailable / 1024 / 1024 - avgUsed) < ServerConfig.PreserveSystemMemory)
            {

                return null;

            }
            else
            {
                // The type is resolved by className in the assembly named by AssemblyName; the
                // instance is returned unconfigured, and the caller sets its database and shared
                // tables.
                Assembly assembly = Assembly.Load(this.AssemblyName);
                Type type = assembly.GetType(className);
                IComponent component = (IComponent)Activator.CreateInstance(type);
                return component;
            }

        }
        /// <summary>
        /// Empty method name, so the memory key covers only server and class.
        /// </summary>
        private Result searchObject(string className)
        {
            return searchObject(className, "");
        }
        private Result searchObject(string className, string methodName)
        {
            string status = "Success";
            string msg = "";

            // 所有对象都放在这个对象中
            Hashtable clsType = (Hashtable)HtComponent[className];

            if (clsType == null)
            {
                status = "Error";
                msg = "no the class";
                return new Result(status, msg, null);
            }

            // Same lock object as realeasObject, so borrowing and returning for one class are
            // serialized while different classes do not block each other.
            lock (clsType)
            {
                // 获取相关对象所有空闲的对象列表
                ArrayList nonBusy = clsType[0] as ArrayList;

                // 获取相关对象所有已请求的对象列表
                ArrayList busy = clsType[(int)ItemDetail.USED_INSTANCE] as ArrayList;

                // 如果是新建的情况下，没有队列直接建立队列
                if (busy == null)
                {
                    busy = new ArrayList();
                    clsType.Add((int)ItemDetail.USED_INSTANCE, busy);
                }

                // 如果从空闲队列中找到可以用的对象则返回
                if (nonBusy.Count > 0)
                {
                    // Takes from the front of the idle list.
                    IComponent component = (IComponent)nonBusy[0];
                    busy.Add(component);
                    nonBusy.RemoveAt(0);

                    return new Result(status, msg, component); // 返回数据 
                }

                //方法执行前内存预警，已请求的对象达到最大限制时不再新建
                IComponent obj = busy.Count < Convert.ToInt16(clsType[(int)ItemDetail.MAX_INSTANCE]) ? RequestServerResource(className, methodName) : null;
                if (obj != null)
                {
                    obj.DBManagerList = this.DBManagerList;
                    obj.DBName = clsType[4].ToString();
                    obj.HTServiceKeys = this.HTServiceKeys;
                    obj.ServerConfig = ServerConfig;
                    obj.OwnObjects = _objects;

                    busy.Add(obj);
                    return new Result("Success", "", obj);
                }


                // 如果已经请求的对象所处的队列已经超过了最大的限制则返回等待状态
                if (busy.Count == Convert.ToInt16(clsType[(int)ItemDetail.MAX_INSTANCE]))
                {
                    status = "Wait";
                    return new Result(status, msg, null);
                }

                // 如果队列中的数量没有超过最大的限制,则加载一个新的对像处理
                if (busy.Count < Convert.ToInt16(clsType[(int)ItemDetail.MAX_INSTANCE]))
                {
                    // Fallback creation when RequestServerResource returned null while the busy
                    // count is below the maximum, configured the same way as the branch above.
                    Assembly assembly = Assembly.Load(this.AssemblyName);
                    Type type = assembly.GetType(className);
                    obj = (IComponent)Activator.CreateInstance(type);
                    obj.DBManagerList = this.DBManagerList;
                    obj.DBName = clsType[4].ToString();
                    obj.HTServiceKeys = this.HTServiceKeys;
                    obj.ServerConfig = ServerConfig;
                    obj.OwnObjects = _objects;
                    busy.Add(obj);
                    return new Result(status, msg, obj);
                }
                // Reached only when the busy count exceeds the maximum; the status is empty,
                // neither Success, Wait nor Error.
                return new Result("", "", null);
            }
        }
        public string realeasObject(string className, IComponent busyObj)
        {
            String result = "success";

            // 获取所有连接中对象队列信息列表
            Hashtable instance = (Hashtable)HtComponent[className];

            // 如果hash队列中没有相关类型则返回一个错误信息
            if (instance == null)
            {
                // For an unknown class this text is returned and the instance is neither listed
                // nor disposed.
                result = "no the class";
                return result;
            }

            lock (instance)
            {
                // 获取所有连接中类型空闲队列
                ArrayList noBusyList = instance[0] as ArrayList;
                // 获取所有连接中类型请求队列
                ArrayList busyList = instance[(int)ItemDetail.USED_INSTANCE] as ArrayList;

                // 如果空闲对象数量已经超过所指定的最小保留数时直接释放掉
                if (noBusyList.Count > Convert.ToInt16(instance[3]))
                {
                    // ArrayList.Remove does nothing if the instance is not in the busy list.
                    busyList.Remove(busyObj);
                    busyObj.Dispose();
                    busyObj = null;
                    return result;
                }

                // 否则把使用完毕的对象转换为可用状态
                busyList.Remove(busyObj);
                noBusyList.Add(busyObj);

                return result;
            }
        }
        /// <summary>
        /// 获取MD5密匙
        /// </summary>
        public string MD5_KEY
        {
            // Last value computed by GetFileKey, empty until then.
            get { return MD5key; }
        }
        public string SHA256_KEY
        {
            get { return SHA256key; }
        }
        /// <summary>
        /// 获得文件MD5和SHA256密匙
        /// </summary>
        /// <param name="filename"></param>
        public void GetFileKey(String filename, out string _MD5key, out string _SHA256key)
        {
            // When the file is missing, the outputs stay empty and the stored keys keep their
            // previous values.
            _MD5key = "";
            _SHA256key = "";
            if (!File.Exists(filename)) return; // 如果文件不存在则退出

            byte[] result, buffer;
            using (System.IO.FileStream fstream = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                result = md5.ComputeHash(fstream);
                // Rewinds so that SHA-256 reads the whole file again from the same stream.
                fstream.Seek(0, SeekOrigin.Begin);

                buffer = System.Security.Cryptography.SHA256.Create().ComputeHash(fstream);
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < result.Length; i++)
                sb.Append(result[i].ToString("x2"));
            MD5key = _MD5key = sb.ToString();

            var builder = new System.Text.StringBuilder();
            for (var i = 0; i < buffer.Length; i++)
            {
                // SHA-256 as 64 uppercase hex digits, unlike the lowercase MD5 string.
                builder.Append(buffer[i].ToString("X2"));
            }
            SHA256key = _SHA256key = builder.ToString();
        }

        private string MD5key = "";
        private string SHA256key = "";


        /// <summary>
        /// Outcome of searchObject: Success carries the borrowed instance in obj, while Wait, Error
        /// and the empty status carry null.
        /// </summary>
        public struct Result
        {
            public string status; //Success, Wait or Error
            public string message;
            public object obj; //当前对象
            public Result(
                string status,
                string message,
                object obj
                )
            {
                this.status = status;
                this.message = message;
                this.obj = obj;
            }
        }
    }

}
