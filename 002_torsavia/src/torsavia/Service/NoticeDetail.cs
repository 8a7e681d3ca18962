/*
 * Wraps a NoticeResult as a read-only notice for display, copying each field once in the
 * constructor; the numeric Id becomes a string, and the source's Url and Opition fields surface as
 * ImageUrl and Option.
 */
using System;
using torsavia.Abstract;

namespace torsavia.Service
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class NoticeDetail : INoticeDetail
    {
        public NoticeDetail(NoticeResult notice)
        {
            Id = notice.Id.ToString();
            Type = notice.Type;
            Name = notice.Name;
            Desc = notice.Description;
            ImageUrl = notice.Url;
            Action = notice.Action;
            Option = notice.Opition;
            Update = notice.Update;
            IsOnline = notice.IsOnline;
        }

        public string Id { get; }
        public int Type { get; }
        public string Name { get; }
        public string Desc { get; }
        public string ImageUrl { get; }
        public int Action { get; }
        public string Option { get; }
        public string Update { get; }
        public bool IsOnline { get; }
    }
}
