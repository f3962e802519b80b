namespace DravoVo
{
  /// <summary>
  /// X and Y are both writable, so implementations must accept assignment.
  /// </summary>
  public interface IPointItem
  {
    double X { get; set; }

    double Y { get; set; }
  }
}
