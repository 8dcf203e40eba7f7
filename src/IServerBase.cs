/*
 * Contract for pool objects: disposable, with a shared object list, database and service-key
 * tables, and a read-only description.
 */
using System;
using System.Collections;

namespace Core.Mes.ServerFrameWork
{
    public interface IServerBase : IDisposable
    {
        ArrayList OwnObjects { get; set; }
        Hashtable DBManagerList { get; set; } //数据库列表
        Hashtable HTServiceKeys { get; set; } //服务列表配置
        string Description { get; } //服务描述
    }
}
