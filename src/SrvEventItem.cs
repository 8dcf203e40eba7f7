/*
 * Serializable value pairing a timestamp with a memory-used reading.
 */
using System;

namespace Core.Mes.ServerFrameWork
{
    [Serializable]
    public struct SrvEventItem
    {
        public DateTime dt;
        public double _memUsed;
    }
}
