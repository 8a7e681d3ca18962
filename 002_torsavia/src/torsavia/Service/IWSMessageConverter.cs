/*
 * Names one command and turns JSON text into an IWSMessage for it.
 */
using torsavia.Abstract;

namespace torsavia.Service
{
    interface IWSMessageConverter
    {
        string CommandName { get; }
        IWSMessage ToMessage(string jsonText);
    }
}
