namespace torsavia.UI.ViewModels
{
    /// <summary>
    /// 插件 - 权重排序
    /// </summary>
    public class WeightedPlugin
    {
        /// <summary>
        /// 插件ID
        /// </summary>
        public string PluiginId { get; set; }
        /// <summary>
        /// 权重
        /// </summary>
        public int Weight { get; set; }
    }
}
