/*
 * Says whether an ink action adds or removes a stroke.
 */
namespace SOLRITRA.Core.Entities
{
    public enum InkActionType
    {
        Add,
        Remove
    }
}
