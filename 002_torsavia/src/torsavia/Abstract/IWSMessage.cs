namespace torsavia.Abstract
{
    // WebSocket交互消息
    public interface IWSMessage
    {
        // 命令
        string Command { get; }
        // 数据
        object Data { get; }
    }
}
