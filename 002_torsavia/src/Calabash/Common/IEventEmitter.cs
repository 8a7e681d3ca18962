/*
 * Contract for events keyed by name: handlers subscribe to an event name with an order value and
 * receive Emit's arguments as one object array, and a factory creates separate emitter instances.
 */
using System;

namespace Calabash.Common
{
    /// <summary>
    /// 打散的通知系统，得一个一个的发
    /// 一个是异步发送，顺序很重要，且错误也要记录
    /// </summary>
    public interface IEventEmitter
    {
        void Emit(string eventName, params object[] args);
        /// <summary>
        /// A handler added without an order value gets 999.
        /// </summary>
        void AddHandler(string eventName, Action<object[]> handler, int hanlderOrde = 999);
        void RemoveHandler(string eventName, Action<object[]> handler);
    }

    public interface IEventEmitterFactory
    {
        IEventEmitter Create();
    }
}
