/*
 * Says which poll reports to produce: none, either one, or both.
 */
namespace SOLRITRA.Core.Entities
{
    public enum PollReportTypeRequest
    {
        None,        
        Aggregate, 
        Details,
        All
    }
}
