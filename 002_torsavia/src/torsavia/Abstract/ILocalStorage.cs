using System;

namespace torsavia.Abstract
{
    /// <summary>
    /// 本地存储的管理，提供赋值/取值
    /// </summary>
    public interface ILocalStorage
    {
        /// <summary>
        /// 获取摸个设置里的值
        /// </summary>
        /// <typeparam name="T">需要将获取到的字符串转为什么类型？</typeparam>
        /// <param name="section">二级key</param>
        /// <param name="key">键</param>
        /// <param name="converter">怎样转化?</param>
        /// <param name="value">值</param>
        /// <returns>是否获取成功</returns>
        bool GetValue<T>(string section, string key, Func<string, T> converter, out T value);

        /// <summary>
        /// 设置某个设置里的值
        /// </summary>
        /// <typeparam name="T">类型</typeparam>
        /// <param name="section">二级key</param>
        /// <param name="key">键</param>
        /// <param name="value">值</param>
        /// <returns>是否设置成功</returns>
        bool SetValue<T>(string section, string key, T value);


        /// <summary>
        /// The typed overloads parse the stored string. On a false return, ignore the out value.
        /// </summary>
        bool GetValue(string section, string key, out string value);

        bool GetValue(string section, string key, out bool value);
        bool GetValue(string section, string key, out double value);
        bool GetValue(string section, string key, out float value);
        bool GetValue(string section, string key, out uint value);
        bool GetValue(string section, string key, out int value);
        /// <summary>
        /// DateTime parsing depends on the stored format and culture, so write and read with the
        /// same format.
        /// </summary>
        bool GetValue(string section, string key, out DateTime value);
    }

    /// <summary>
    /// The local storage as the shop and report services name it (distribution channel, device id).
    /// </summary>
    public interface IChannelStorage : ILocalStorage { }
}
