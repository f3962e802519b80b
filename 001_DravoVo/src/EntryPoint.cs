using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using DravoVo;
using EmbeddedAssemblies;

internal sealed class EntryPoint
{
  [STAThread]
  [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
  [DebuggerNonUserCode]
  [MethodImpl(MethodImplOptions.NoInlining)]
  public static void Main()
  {
    AssemblyResolver.Initialize();
    App.Main();
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  static EntryPoint()
  {
    AssemblyResolver.Initialize();
  }
}
