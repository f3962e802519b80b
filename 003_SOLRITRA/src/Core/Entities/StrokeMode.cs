/*
 * Marks a stroke as drawing at 0 or erasing at 13.
 */
namespace SOLRITRA.Core.Entities
{
    public enum StrokeMode
    {
        Draw = 0,
        Erase = 13
    }
}
