using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using ResourceProtection;

namespace EmbeddedAssemblies
{
  /// <summary>
  /// Loads assemblies the runtime cannot find from this assembly's manifest resources. Every helper
  /// below only casts its object arguments back and forwards the call, so an argument of the wrong
  /// type throws InvalidCastException.
  /// </summary>
  internal class AssemblyResolver
  {
    /// <summary>
    /// Keyed by the trimmed requested full name. This table is also the lock for all resolution.
    /// </summary>
    private static Hashtable loadedAssemblies = new Hashtable();
    /// <summary>
    /// Holds paths written to disk in this process. Values are always null; only the keys are read.
    /// </summary>
    private static Hashtable writtenFiles = new Hashtable();
    private static bool initialized = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Initialize()
    {
      // Both EntryPoint's static constructor and Main call this. The guard keeps the handler
      // registered only once.
      if (AssemblyResolver.initialized)
        return;
      AssemblyResolver.initialized = true;
      AppDomain currentDomain = AppDomain.CurrentDomain;
      AssemblyResolver.AddResolveHandler((object) currentDomain, (object) new ResolveEventHandler(AssemblyResolver.OnAssemblyResolve));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
    {
      Hashtable hashtable = AssemblyResolver.loadedAssemblies;
      // One lock serializes every resolve, so the check-then-Add below never adds a duplicate key.
      lock (hashtable)
      {
        string fullName = (string) AssemblyResolver.TrimString(AssemblyResolver.GetRequestedName((object) args));
        object cached = AssemblyResolver.loadedAssemblies[(object) fullName];
        if (cached != null)
          return (Assembly) cached;
        try
        {
          // Matches an already loaded assembly by simple name only, ignoring case, version and
          // culture. Hits found this way are not cached.
          string simpleName = AssemblyResolver.GetSimpleName(fullName);
          foreach (Assembly assembly in (Assembly[]) AssemblyResolver.GetLoadedAssemblies((object) AppDomain.CurrentDomain))
          {
            if (((string) AssemblyResolver.GetAssemblyName((object) assembly.GetName())).ToUpper() == simpleName.ToUpper())
              return assembly;
          }
        }
        catch
        {
        }
        try
        {
          // This setting applies to the whole process. Later RSACryptoServiceProvider instances
          // created without explicit CspParameters use the machine key store.
          RSACryptoServiceProvider.UseMachineKeyStore = true;
          string shortName = (string) AssemblyResolver.GetSimpleNameObject((object) fullName);
          byte[] bytes = Encoding.Unicode.GetBytes(shortName);
          // The resource name is this fixed prefix plus the Base64 of ResourceDecoder.ComputeHash
          // over the simple name's UTF-16 bytes.
          string resourceName = (string) AssemblyResolver.Concat((object) "b0494a1f-4bd3-", (object) Convert.ToBase64String(ResourceDecoder.ComputeHash(bytes)));
          Stream manifestResourceStream = AssemblyResolver.GetTypeFromHandle(typeof (AssemblyResolver).TypeHandle).Assembly.GetManifestResourceStream(resourceName);
          // No matching resource means this handler returns null and cannot supply the assembly.
          if (manifestResourceStream != null)
          {
            try
            {
              ResourceDecoder.DecompressionStream decompressionStream = new ResourceDecoder.DecompressionStream(manifestResourceStream);
              // Rewinds the stream returned by GetBaseStream to its start before reading.
              AssemblyResolver.SetPosition(decompressionStream.GetBaseStream(), 0L);
              byte[] buffer = new byte[manifestResourceStream.Length];
              decompressionStream.Read(buffer, 0, buffer.Length);
              decompressionStream.Close();
              bool loadFailed = false;
              Assembly loaded = (Assembly) null;
              try
              {
                // An assembly loaded from bytes has an empty Location and leaves no file on disk.
                loaded = Assembly.Load(buffer);
              }
              catch (FileLoadException)
              {
                loadFailed = true;
              }
              catch (BadImageFormatException)
              {
                loadFailed = true;
              }
              // If the byte image cannot load, it is written to a temp file and loaded from that
              // path.
              if (loadFailed)
              {
                string folder = (string) AssemblyResolver.CombinePath(AssemblyResolver.GetTempPath(), (object) resourceName);
                // For example, the simple name Newtonsoft.Json gives
                // <temp>\<resourceName>\Newtonsoft.Json.dll.
                string path = (string) AssemblyResolver.CombinePath((object) folder, AssemblyResolver.Concat((object) shortName, (object) ".dll"));
                // Writes when the file is missing or not yet written by this process, so each
                // process rewrites an existing file once.
                if (!AssemblyResolver.FileExists((object) path) || !AssemblyResolver.TableContainsKey((object) AssemblyResolver.writtenFiles, (object) path))
                {
                  try
                  {
                    // The path is recorded before writing. If the write fails but a file exists,
                    // this process will not retry it.
                    AssemblyResolver.SetTableValue((object) AssemblyResolver.writtenFiles, (object) path, (object) null);
                    if (!Directory.Exists(Path.GetDirectoryName(path)))
                      AssemblyResolver.CreateDirectory(AssemblyResolver.GetDirectoryName((object) path));
                    FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write);
                    AssemblyResolver.WriteToStream((object) fileStream, (object) buffer, 0, buffer.Length);
                    fileStream.Close();
                  }
                  catch
                  {
                  }
                }
                // Runs even when the write failed. A missing or unloadable file makes LoadFile
                // throw, and the handler then returns null.
                loaded = (Assembly) AssemblyResolver.LoadAssemblyFile((object) path);
                AssemblyResolver.loadedAssemblies.Add((object) fullName, (object) loaded);
              }
              else
                AssemblyResolver.loadedAssemblies.Add((object) fullName, (object) loaded);
              return loaded;
            }
            catch (Exception)
            {
            }
          }
          return (Assembly) null;
        }
        catch (Exception)
        {
          return (Assembly) null;
        }
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string GetSimpleName(string name)
    {
      // For example, "Newtonsoft.Json, Culture=neutral" yields "Newtonsoft.Json". A name without a
      // comma comes back whole, trimmed.
      string str = name.Trim();
      int length = str.IndexOf(',');
      if (length >= 0)
        str = (string) AssemblyResolver.Substring((object) str, 0, length);
      return str;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void AddResolveHandler(object domain, object handler)
    {
      ((AppDomain) domain).AssemblyResolve += (ResolveEventHandler) handler;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetRequestedName(object args)
    {
      return (object) ((ResolveEventArgs) args).Name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object TrimString(object value)
    {
      return (object) ((string) value).Trim();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetLoadedAssemblies(object domain)
    {
      return (object) ((AppDomain) domain).GetAssemblies();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetAssemblyName(object assemblyName)
    {
      return (object) ((AssemblyName) assemblyName).Name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetSimpleNameObject(object name)
    {
      return (object) AssemblyResolver.GetSimpleName((string) name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object Concat(object first, object second)
    {
      return (object) string.Concat((string) first, (string) second);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Type GetTypeFromHandle(RuntimeTypeHandle handle)
    {
      return Type.GetTypeFromHandle(handle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetPosition(object stream, long position)
    {
      ((Stream) stream).Position = position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetTempPath()
    {
      return (object) Path.GetTempPath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object CombinePath(object first, object second)
    {
      return (object) Path.Combine((string) first, (string) second);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool FileExists(object path)
    {
      return File.Exists((string) path);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool TableContainsKey(object table, object key)
    {
      return ((Hashtable) table).ContainsKey(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetTableValue(object table, object key, object value)
    {
      ((Hashtable) table)[key] = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetDirectoryName(object path)
    {
      return (object) Path.GetDirectoryName((string) path);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object CreateDirectory(object path)
    {
      return (object) Directory.CreateDirectory((string) path);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void WriteToStream(object stream, object buffer, int offset, int count)
    {
      ((Stream) stream).Write((byte[]) buffer, offset, count);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object LoadAssemblyFile(object path)
    {
      return (object) Assembly.LoadFile((string) path);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object Substring(object value, int startIndex, int length)
    {
      return (object) ((string) value).Substring(startIndex, length);
    }
  }
}
