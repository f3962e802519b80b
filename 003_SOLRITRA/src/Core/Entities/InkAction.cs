/*
 * Plain data holder for an ink action: a source key and size, a list of strokes, and an action
 * type, all exposed through unchecked get/set properties.
 */
using System.Collections.Generic;

namespace SOLRITRA.Core.Entities
{
  public class InkAction
  {
    public string SourceKey
    {
      get { return sourceKey; }
      set
      {
        sourceKey = value;
      }
    }
    private string sourceKey;

    public System.Windows.Size SourceSize
    {
      get { return sourceSize; }
      set
      {
        sourceSize = value;
      }
    }
    private System.Windows.Size sourceSize;

    public List<SimpleStroke> Strokes { get; set; }

    public InkActionType ActionType
    {
      get { return actionType; }
      set
      {
        actionType = value;
      }
    }
    private InkActionType actionType;
  }
}
