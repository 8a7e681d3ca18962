namespace torsavia.Abstract
{
    /// <summary>
    /// 开播房间接口
    /// </summary>
    public interface ILiveRoom
    { 
        /// <summary>
        /// 平台信息
        /// </summary>
        IPlatform Platform { get; }

        /// <summary>
        /// 房间名
        /// </summary>
        string Name { get; } 
    }
}
