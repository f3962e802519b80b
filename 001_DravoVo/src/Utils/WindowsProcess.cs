using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DravoVo.Utils
{
    /// <summary>
    /// Whether a program runs, by its process name (with or without ".exe").
    /// </summary>
    public static class WindowsProcess
    {
        public static bool IsProcessNameNotAlive(string processName)
        {
            if (string.IsNullOrEmpty(processName))
                return true;

            return !Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName)).Any();
        }
    }

    /// <summary>
    /// The Skype program on this computer: the desktop Skype or Skype for Business (lync).
    /// </summary>
    public static class Skype
    {
        public static string GetSkypeProcessName()
        {
            var running = new[] { "Skype", "lync" }.FirstOrDefault(name => Process.GetProcessesByName(name).Any());
            return running ?? "Skype";
        }
    }
}
