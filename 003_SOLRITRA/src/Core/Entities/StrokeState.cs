/*
 * Gives the pointer state of a stroke: up, down or moving.
 */
namespace SOLRITRA.Core.Entities
{
    public enum StrokeState
    {
        Up,
        Down,
        Move
    }
}
