/*
 * Holds a snapshot of the taskbar's screen edge and auto-hide flag.
 */
namespace DravoVo.Utils
{
  public struct TaskbarState
  {
    public TaskbarPosition Position { get; set; }

    public bool AutoHide { get; set; }
  }
}
