/*
 * Controls the Windows desktop shell through SystemUtils calls, such as minimizing and restoring
 * windows through the taskbar window, setting the wallpaper, toggling desktop icons, and hiding
 * the taskbar. Two static timers hold shared state. One hides the taskbar again every 200 ms for
 * as long as it should stay hidden. The other polls the taskbar state every 1500 ms and raises
 * TaskBarStateChanged when it differs; subscribing starts that polling, and removing the last
 * handler stops it.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Timers;

namespace DravoVo.Utils
{
  public abstract class WindowsUtils
  {
    private static System.Timers.Timer timerHider;
    private static System.Timers.Timer timerPosition;

    private static event EventHandler<TaskbarState> internalTaskBarStateChanged;

    public static void MinimizeAllScreens()
    {
      SystemUtils.SendMessage((int) SystemUtils.FindWindow("Shell_TrayWnd", null), 273U, 419U, 0U);
    }

    public static void RestoreAllScreens()
    {
      SystemUtils.SendMessage((int) SystemUtils.FindWindow("Shell_TrayWnd", null), 273U, 416U, 0U);
    }

    /// <summary>
    /// The registry values are written first and then applied together with tempPath through
    /// SystemParametersInfo. If the Desktop key cannot be opened, nothing changes.
    /// </summary>
    public static void SetDesktopWallpaper(string tempPath, WallpaperStyle style)
    {
      RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", true);
      if (registryKey == null)
        return;
      switch (style)
      {
        case WallpaperStyle.Centered:
          registryKey.SetValue("WallpaperStyle", "1");
          registryKey.SetValue("TileWallpaper", "0");
          break;
        case WallpaperStyle.Tiled:
          registryKey.SetValue("WallpaperStyle", "1");
          registryKey.SetValue("TileWallpaper", "1");
          break;
        case WallpaperStyle.Stretched:
          registryKey.SetValue("WallpaperStyle", "2");
          registryKey.SetValue("TileWallpaper", "0");
          break;
        // An undefined style throws here, before any value is written or the wallpaper is applied.
        default:
          throw new ArgumentOutOfRangeException(nameof (style));
      }
      SystemUtils.SystemParametersInfo(20, 0, tempPath, 3);
    }

    public static void SetDesktopIconsVisibility(bool isVisible)
    {
      IntPtr shellView = SystemUtils.GetShellView();
      SystemUtils.ShowWindow(SystemUtils.FindWindowEx(shellView, IntPtr.Zero, "SysListView32", "FolderView"), isVisible ? 5 : 0);
    }

    /// <summary>
    /// Hiding uses the repeating hider timer rather than a single hide call. Showing stops that
    /// timer first, so no later tick can hide the window again. With resetState true, auto-hide is
    /// set to the opposite of isVisible; for example, false turns auto-hide on.
    /// </summary>
    public static void SetTaskbarVisibility(bool isVisible, bool resetState = true)
    {
      if (!isVisible)
      {
        WindowsUtils.StartHiderTimer();
      }
      else
      {
        WindowsUtils.StopHiderTimer();
        SystemUtils.ShowWindow(SystemUtils.FindWindow("Shell_TrayWnd", null), 5);
      }
      if (!resetState)
        return;
      WindowsUtils.SetTaskbarAutoHide(!isVisible);
    }

    public static void SetTaskbarAutoHide(bool value)
    {
      SystemUtils.APPBARDATA pData = new SystemUtils.APPBARDATA();
      pData.cbSize = (uint) Marshal.SizeOf<SystemUtils.APPBARDATA>(pData);
      pData.hWnd = SystemUtils.FindWindow("Shell_TrayWnd", null);
      pData.lParam = value ? 1 : 2;
      SystemUtils.SHAppBarMessage(10U, ref pData);
    }

    public static TaskbarState GetTaskbarState()
    {
      SystemUtils.APPBARDATA pData = new SystemUtils.APPBARDATA();
      pData.cbSize = (uint) Marshal.SizeOf<SystemUtils.APPBARDATA>(pData);
      pData.hWnd = SystemUtils.FindWindow("Shell_TrayWnd", null);
      // The first message's return value is treated as auto-hide only when it equals 1. The second
      // message supplies pData.uEdge for the position.
      int num = (int) SystemUtils.SHAppBarMessage(4U, ref pData);
      SystemUtils.SHAppBarMessage(5U, ref pData);
      TaskbarState taskbarState = new TaskbarState();
      taskbarState.AutoHide = num == 1;
      taskbarState.Position = Converter.ToEnum<TaskbarPosition>((object) pData.uEdge, TaskbarPosition.Left);
      return taskbarState;
    }

    public static event EventHandler<TaskbarState> TaskBarStateChanged
    {
      add
      {
        WindowsUtils.internalTaskBarStateChanged += value;
        WindowsUtils.StartTaskBarStateTimer();
      }
      // Once the last handler is removed the delegate becomes null, so the null check falls
      // through and polling stops.
      remove
      {
        WindowsUtils.internalTaskBarStateChanged -= value;
        Delegate[] invocationList = WindowsUtils.internalTaskBarStateChanged?.GetInvocationList();
        if (invocationList != null)
        {
          if (invocationList.Length != 0)
            return;
        }
        WindowsUtils.StopTaskBarStateTimer();
      }
    }

    private static void StartTaskBarStateTimer()
    {
      if (WindowsUtils.timerPosition != null)
        return;
      WindowsUtils.timerPosition = new System.Timers.Timer();
      // The baseline is taken once, when polling starts, and then updated inside the closure. The
      // first event therefore reports the first change after subscribing, not the initial state.
      TaskbarState oldState = WindowsUtils.GetTaskbarState();
      WindowsUtils.timerPosition.Interval = 1500.0;
      WindowsUtils.timerPosition.Elapsed += (ElapsedEventHandler) ((sx, ex) =>
      {
        TaskbarState taskbarState = WindowsUtils.GetTaskbarState();
        if (taskbarState.AutoHide == oldState.AutoHide && taskbarState.Position == oldState.Position)
          return;
        oldState = taskbarState;
        // Copying the delegate to a local keeps a concurrent removal from nulling it between the
        // check and the call. Handlers run on a thread-pool thread with a null sender.
        EventHandler<TaskbarState> taskBarStateChanged = WindowsUtils.internalTaskBarStateChanged;
        if (taskBarStateChanged == null)
          return;
        taskBarStateChanged((object) null, taskbarState);
      });
      WindowsUtils.timerPosition.Start();
    }

    private static void StopTaskBarStateTimer()
    {
      if (WindowsUtils.timerPosition != null)
        WindowsUtils.timerPosition.Dispose();
      // Clearing the field lets a later subscription build a new timer with a fresh baseline.
      WindowsUtils.timerPosition = (System.Timers.Timer) null;
    }

    private static void StartHiderTimer()
    {
      if (WindowsUtils.timerHider != null)
        return;
      WindowsUtils.timerHider = new System.Timers.Timer();
      // The handle is looked up once, so every tick hides this same window.
      IntPtr taskBarWnd = SystemUtils.FindWindow("Shell_TrayWnd", null);
      WindowsUtils.timerHider.Interval = 200.0;
      WindowsUtils.timerHider.Elapsed += (ElapsedEventHandler) ((sx, ex) =>
      {
        SystemUtils.ShowWindow(taskBarWnd, 0);
      });
      WindowsUtils.timerHider.Start();
    }

    private static void StopHiderTimer()
    {
      if (WindowsUtils.timerHider == null)
        return;
      WindowsUtils.timerHider.Dispose();
      WindowsUtils.timerHider = (System.Timers.Timer) null;
    }
  }
}
