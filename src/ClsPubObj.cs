/*
 * Declares two classes with only constructors: one creates a private Hashtable when built, the
 * other has no members at all.
 */
using System.Collections;
using Core.Mes;
using QuanoLix;
using log4net;
using System.Dynamic;

namespace Core.Mes.ServerFrameWork
{
    public class ClsPubObj
    {
        /// <summary>
        /// 站端上载暂存数据列表
        /// </summary>
        private Hashtable BreakPointDataTable = new Hashtable();

        public ClsPubObj()
        {
        }
    }

    /// <summary>
    /// 断点续传信息类
    /// </summary>
    public class ResumableData
    {
        public ResumableData()
        { }
    }

}
