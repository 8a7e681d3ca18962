/*
 * Publish/subscribe contract keyed by message class type; a handler subscribed without an order
 * value gets 9999.
 */
using System;

namespace Calabash.Common
{
    public interface IMessageBus
    {
        void Publish<T>(T message) where T : class;
        void Subscre<T>(Action<T> handler, int hanlderOrde = 9999) where T : class;
        void Desubscre<T>(Action<T> handler) where T : class;
    }
}
