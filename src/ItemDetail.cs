namespace Core.Mes.ServerFrameWork
{
    /// <summary>
    /// IServerPool.LoadClass 中每个类的实例表的键：1 忙列表，2 最大实例数
    /// </summary>
    public enum ItemDetail
    {
        USED_INSTANCE = 1,
        MAX_INSTANCE = 2
    }
}
