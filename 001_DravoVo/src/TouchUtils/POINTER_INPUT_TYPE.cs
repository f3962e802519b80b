namespace DravoVo.TouchUtils
{
  /// <summary>
  /// Values start at 1, so default(POINTER_INPUT_TYPE) is 0 and matches no named member.
  /// </summary>
  public enum POINTER_INPUT_TYPE
  {
    PT_POINTER = 1,
    PT_TOUCH = 2,
    PT_PEN = 3,
    PT_MOUSE = 4,
  }
}
