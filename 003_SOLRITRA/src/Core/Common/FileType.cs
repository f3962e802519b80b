/*
 * Numbers the kinds of files the core handles, from Unknown at 0 up to PollFile at 8, each one
 * more than the last.
 */
namespace SOLRITRA.Core.Common
{
    public enum FileType
    {
        Unknown = 0,
        Chat = Unknown + 1,
        Document = Chat + 1,
        Element = Document + 1,
        PageThumbnail = Element + 1,
        Meeting = PageThumbnail + 1,
        PollAggregateReport,
        PollDetailedReport,
        PollFile,
    }
}
