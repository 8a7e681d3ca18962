/*
 * Describes an available version: its number, a URL for the update log, and whether the update is
 * mandatory.
 */
using System;
using Newtonsoft.Json;

namespace Calabash.Common
{
    public interface IVersionInfo
    {
        Version Version { get; }
        string UpdateLoggerUrl { get; }
        bool ForceUpdate { get; }
    }
}
