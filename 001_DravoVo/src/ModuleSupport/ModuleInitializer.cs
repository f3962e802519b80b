using System.Runtime.CompilerServices;

namespace ModuleSupport
{
  internal class ModuleInitializer
  {
    /// <summary>
    /// The body is empty, so calling this has no effect at runtime.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Initialize()
    {
    }
  }
}
