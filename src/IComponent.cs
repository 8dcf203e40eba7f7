/*
 * Base class for business components that holds the context a host assigns to each one: database
 * managers, service keys, server configuration, and the class, method and start time of the
 * current call. The DBManager property resolves lazily: on first read it looks up DBName, "MesDB"
 * unless changed, in DBManagerList and caches the result, so both must be set before that first
 * read. maxValue, minValue and Description are virtual defaults that subclasses can override, and
 * Dispose does nothing here. Apart from the DBManager lookup, the properties are plain field
 * accessors with no checks.
 */
using System;
using System.Collections;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Core.Mes;
using QuanoLix;

namespace Core.Mes.ServerFrameWork
{
    /// <summary>
    /// 业务组件基类
    /// </summary>
    public class IComponent : IServerBase, IDisposable
    {
        /// <summary>
        /// Exposed through OwnObjects; it stays null until a caller assigns a list.
        /// </summary>
        private ArrayList _objects = null;
        private Hashtable _dbManagerList = null;
        private Hashtable _htServerKeys = null;
        /// <summary>
        /// DBManager
        /// </summary>
        private DBManager _dbManager = null;
        string _callClassName = "";
        string _callMethod = "";
        DateTime _callTime;
        /// <summary>
        /// 服务配置信息，DotNet模式下为空
        /// </summary>
        private ServerConfigure _servConf = null;

        //方法最大值，最小值
        public virtual int maxValue
        {
            get
            {
                return 1;
            }
        }

        public virtual int minValue
        {
            get
            {
                return 1;
            }
        }

        //功能描述
        public virtual string Description
        {
            get
            {
                return "业务组件";
            }
        }

        //各业务组件继承本基类时，都要对本市行性质进行具体方法的映射
        public ArrayList OwnObjects
        {
            get
            {
                return this._objects;
            }
            set
            {
                this._objects = value;
            }
        }

        /// <summary>
        /// DBManager列表，包含全部数据源
        /// </summary>
        public Hashtable DBManagerList
        {
            get
            {
                return _dbManagerList;
            }
            set
            {
                _dbManagerList = value;
            }
        }
        /// <summary>
        /// DBManager，与服务配置文件相关
        /// </summary>
        public DBManager DBManager
        {
            get
            {
                // The lookup runs only while the cache is empty. After a hit, later changes to
                // DBName or DBManagerList have no effect unless the setter first puts null back. A
                // miss leaves the cache null and retries on the next read. The as cast also yields
                // null when the entry is not a DBManager.
                if (this._dbManager == null && this.DBManagerList != null && this.DBManagerList.Contains(DBName))
                {
                    this._dbManager = this.DBManagerList[DBName] as DBManager;
                }
                return this._dbManager;
            }
            set
            {
                this._dbManager = value;
            }
        }
        public Hashtable HTServiceKeys
        {
            get
            {
                return this._htServerKeys;
            }
            set
            {
                this._htServerKeys = value;
            }
        }
        public string CallingClass
        {
            get
            {
                return this._callClassName;
            }
            set
            {
                this._callClassName = value;
            }
        }
        public string CallingMethod
        {
            get
            {
                return this._callMethod;
            }
            set
            {
                this._callMethod = value;
            }
        }
        public DateTime CallingMethodStartTime
        {
            get
            {
                return this._callTime;
            }
            set
            {
                this._callTime = value;
            }
        }
        /// <summary>
        /// This is the key the DBManager getter uses in DBManagerList. It is a public field, so
        /// callers can change it, but only before the first successful read.
        /// </summary>
        public string DBName = "MesDB";
        /// <summary>
        /// 服务占用的物理资源：有哪几个数据库，会调用哪些第三方库，用到什么网络资源
        /// </summary>

        public ServerConfigure ServerConfig
        {
            get
            {
                return _servConf;
            }
            set
            {
                _servConf = value;
            }
        }
        #region IDispose 成员

        /// <summary>
        /// Empty here; a subclass that owns resources overrides it to release them.
        /// </summary>
        public virtual void Dispose()
        {
            ;
        }

        #endregion
    }
}
