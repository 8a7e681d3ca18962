/*
 * Exposes two file versions, one for the host and one for the core.
 */
using System;

namespace Calabash.Common
{
    public interface IVersionProvider
    {
        Version HostFileVersion { get; }
        Version CoreFileVersion { get; }
    }
}
