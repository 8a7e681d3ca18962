/*
 * Read-only notice entry with name, description, image, integer type and action codes, option
 * text, an update string and an online flag.
 */
namespace torsavia.Abstract
{
    public interface INoticeDetail
    {
        string Id { get; }

        int Type { get; }

        string Name { get; }

        string Desc { get; }

        string ImageUrl { get; }

        int Action { get; }

        string Option { get; }

        string Update { get; }

        bool IsOnline { get; }
    }
}
