/*
 * Types shared by client and server for remote calls. A CallingMessage names the service, class
 * and method and carries the arguments; ICommon.MethodHandler runs it and answers with a
 * ReturnObject holding an error code, a message and the result. The Ex variants add redirect
 * controls to the request and a ReDirectURL to the answer. Every message and result type is marked
 * Serializable, so remoting passes it by value.
 */
using System;
using System.Data;

namespace Core.Mes.IBaseInterface
{
    /// <summary>
    /// 服务调用接口：每个服务发布一个 Dispatcher，客户端经 Remoting 代理调用
    /// </summary>
    public interface ICommon
    {
        ReturnObject MethodHandler(CallingMessage message, ValidateInfo validateInfo);
        ReturnObjectEx MethodHandlerEx(CallingMessageEx message, ValidateInfo validateInfo);
    }

    public enum MesServerType { Normal }
    public enum NetWorkTransType { Http }
    public enum VisitType { Request }

    [Serializable]
    public struct ValidateInfo
    {
    }

    [Serializable]
    public class CallingMessage
    {
        public string ServerName;
        public string AssemblyName;
        public string ClassName;
        public string MethodName;
        public object[] args;
    }

    [Serializable]
    public class CallingMessageEx : CallingMessage
    {
        /// <summary>
        /// The tests show that a limit of 1 lets one redirect be followed, while 0 ends with
        /// ErrCode 1.
        /// </summary>
        public int RedirectLimit;
        /// <summary>
        /// In the tests, true makes a Dispatcher relay the call and return its result, and false
        /// makes it answer with a ReDirectURL.
        /// </summary>
        public bool InnerServerRedirect;
        public MesServerType ServerType;
        public NetWorkTransType TransType;
        public VisitType visitType;

        /// <summary>
        /// Copies only the five base fields. The args array is shared, not cloned, and the Ex
        /// fields keep whatever they held.
        /// </summary>
        public void FromCallingMessage(CallingMessage message)
        {
            ServerName = message.ServerName;
            AssemblyName = message.AssemblyName;
            ClassName = message.ClassName;
            MethodName = message.MethodName;
            args = message.args;
        }
    }

    [Serializable]
    public struct SimpleReturnObject
    {
        public int ErrCode;
        public string ErrMessage;

        public SimpleReturnObject(int errCode, string errMessage)
        {
            ErrCode = errCode;
            ErrMessage = errMessage;
        }
    }

    /// <summary>
    /// 调用结果；只给出错误信息的构造表示调用失败（ErrCode = 1）
    /// </summary>
    [Serializable]
    public struct ReturnObject
    {
        /// <summary>
        /// A default ReturnObject has ErrCode 0, and all its other fields are null.
        /// </summary>
        public int ErrCode;
        public string ErrMessage;
        public DataSet RealDataSet;
        public object RealObject;

        public ReturnObject(object realObject, string errMessage) : this(realObject, 1, errMessage) { }

        public ReturnObject(object realObject, int errCode, string errMessage)
        {
            ErrCode = errCode;
            ErrMessage = errMessage;
            RealDataSet = null;
            RealObject = realObject;
        }
    }

    /// <summary>
    /// 带转发地址的调用结果
    /// </summary>
    [Serializable]
    public struct ReturnObjectEx
    {
        public int ErrCode;
        public string ErrMessage;
        public DataSet RealDataSet;
        public object RealObject;
        public string ReDirectURL;

        public ReturnObjectEx(object realObject, string errMessage) : this(realObject, 1, errMessage) { }

        public ReturnObjectEx(object realObject, int errCode, string errMessage)
        {
            ErrCode = errCode;
            ErrMessage = errMessage;
            RealDataSet = null;
            RealObject = realObject;
            ReDirectURL = null;
        }
    }
}
