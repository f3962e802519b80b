/*
 * Names the two report forms: aggregate and detailed responses.
 */
namespace SOLRITRA.Core.Entities
{
    public enum PollReportType
    {
        AggregateResponse,      
        DetailsResponse
    }
}
