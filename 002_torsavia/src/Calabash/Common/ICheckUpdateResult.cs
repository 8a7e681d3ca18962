/*
 * Result of an update check: whether an update was found, the current version, and the newer
 * version's details.
 */
using System;

using Newtonsoft.Json;

namespace Calabash.Common
{

    public interface ICheckUpdateResult
    {
        bool FoundUpdate { get; }
        Version Current { get; }
        IVersionInfo NewVersionInfo { get; }
    }

}
