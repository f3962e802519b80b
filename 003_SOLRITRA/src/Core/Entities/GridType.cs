/*
 * Lists page grid styles; None is zero, so it is the default.
 */
namespace SOLRITRA.Core.Entities
{
    public enum GridType
    {
        None = 0,
        Line,
        Square
    }
}
