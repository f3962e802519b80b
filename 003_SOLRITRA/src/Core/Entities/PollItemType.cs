/*
 * Lists the question formats that a poll item can take.
 */
namespace SOLRITRA.Core.Entities
{
    public enum PollItemType
    {
        ShortAnswer, 
        TrueFalse, 
        MultipleChoice, 
        MultipleAnswer, 
        Opinion 
    }
}
