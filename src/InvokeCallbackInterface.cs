/*
 * Declares a message callback delegate and two status enums.
 */
using System.Management;
namespace Core.Mes.ServerFrameWork
{
    public delegate void InvokeCallback(string msg);
    public enum RemoteServerStatus
    {
        Normal=1,
        Unable,
        PauseServer,
        ControlByOthers
    }
    public enum ServiceObjectStatus
    {
        /// <summary>
        /// Values run 11 to 15, unlike server statuses 1 to 4.
        /// </summary>
        Normal=11,
        Unable,
        PauseService,
        UnMatch,
        ServiceLost
    }
}
