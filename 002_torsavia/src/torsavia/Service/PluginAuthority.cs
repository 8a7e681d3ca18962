/*
 * Holds one plugin authorization as fixed values copied from an AuthorityResult; the remaining
 * time comes from the source's Invaild field, converted with Convert.ToInt64 into LeftSeconds.
 */
using System;
using torsavia.Abstract;

namespace torsavia.Service
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class PluginAuthority : IPluginAuthority
    {
        public PluginAuthority(AuthorityResult authority)
        {
            PluginId = authority.PluginId;
            FunctionId = authority.FunctionalId;
            UserId = authority.UserId;
            ExpireTime = authority.Expire;
            LeftSeconds = Convert.ToInt64( authority.Invaild);
        }

        public string PluginId { get;  }
        public string FunctionId { get; }
        public string UserId { get; }
        public string ExpireTime { get;  }
        /// <summary>
        /// 单位秒
        /// </summary>
        public long LeftSeconds { get; }
    }
}
