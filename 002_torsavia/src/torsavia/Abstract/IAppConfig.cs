/*
 * Application settings exposed as strings and a search dictionary: links, a notice config path, a
 * download URL, a default search key and search recommendations.
 */
using System;
using System.Collections.Generic;

namespace torsavia.Abstract
{
    public interface IAppConfig
    {
        string AboutUsUrl { get; }
        string HelpUrl { get; }
        string QQ { get; }
        string QQLink { get; }

        string NoticeConfigPath { get; }

        string OBSDownloadUrl { get; }

        string DefaultSearchKey { get; }

        IDictionary<string, string> SearchRecommend { get; }


        /// <summary>
        /// With IsReady a caller can read the values at once, and with Ready it can wait until they
        /// become available.
        /// </summary>
        bool IsReady { get; }
        event EventHandler Ready;

    }
}
