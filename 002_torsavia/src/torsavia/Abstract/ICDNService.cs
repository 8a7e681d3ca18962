/*
 * Lets the caller pick a CDN line, whether automatic, inland or global, and reports the current
 * line.
 */
namespace torsavia.Abstract
{
    public enum CDNType
    {
        Auto,
        Inland,
        Global

    }

    public interface ICDNService
    {
        CDNType CurrentLine { get; }

        void ChangeLine(CDNType line);
    }
}
