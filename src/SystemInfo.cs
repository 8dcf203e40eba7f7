/*
 * Reports free physical memory in bytes, read anew from the VisualBasic ComputerInfo on each get.
 */
using Microsoft.VisualBasic.Devices;

namespace Core.Mes.ServerFrameWork
{
    /// <summary>
    /// 系统信息：可用物理内存（字节）
    /// </summary>
    public class SystemInfo
    {
        public ulong MemoryAvailable
        {
            get { return new ComputerInfo().AvailablePhysicalMemory; }
        }
    }
}
