namespace DravoVo
{
  /// <summary>
  /// Follows the sender/args event pattern, so it can back a C# event directly.
  /// </summary>
  public delegate void TapItemEventHandler(object sender, TapItemEventArgs e);
}
