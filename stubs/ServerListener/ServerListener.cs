// Stand-in for the main server's ServerListener service (Core.Mes.ServerListener.ServerListener),
// which is not in this repository: only SyncFiles, which RemotingServer.SyncFiles calls.
using System.Collections;
using System.IO;
using Core.Mes.IBaseInterface;
using Core.Mes.ServerFrameWork;

namespace Core.Mes.ServerListener
{
    public class ServerListener : IComponent
    {
        /// <summary>
        /// Writes each content under its file name into this server's current folder.
        /// </summary>
        public ReturnObject SyncFiles(ArrayList fileNames, ArrayList contents, ArrayList md5Keys, ArrayList sha256Keys)
        {
            for (int i = 0; i < fileNames.Count; i++)
                File.WriteAllBytes((string)fileNames[i], (byte[])contents[i] ?? new byte[0]);
            return new ReturnObject(null, 0, "");
        }
    }
}
