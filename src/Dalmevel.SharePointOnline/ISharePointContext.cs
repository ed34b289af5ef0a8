/*
 * Exposes a read-only user agent string for SharePoint context implementations.
 */
namespace Dalmevel.SharePointOnline
{
    public interface ISharePointContext
    {
        string UserAgent { get; }
    }
}
