/*
 * Holds the state of one remote service: name, URL, hash keys, DLL path, enable flag, status and
 * its remoting proxy.
 */
namespace Core.Mes.ServerFrameWork
{
    public class ServiceObject
    {
        public string ServerName;
        public string URL;
        public string MD5_KEY;
        public string SHA256_KEY;
        public string Description;
        public string DLL_FileName;
        public bool Enable = true;
        public ServiceObjectStatus Valid = ServiceObjectStatus.Normal;
        public Core.Mes.IBaseInterface.ICommon instance = null;
    }
}
