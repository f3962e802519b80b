/*
 * Describes a file by name, size and last write time, which are read from disk when the path
 * exists.
 */
using System;
using System.IO;

namespace DravoVo.Hub {
  public class MeetingFileInfo {
    string name;
    long length;
    DateTime lastWriteTime;

    public MeetingFileInfo() { }

    public MeetingFileInfo(string filePath) {

      // When the file is missing, only the name is set, so Length stays 0 and LastWriteTime keeps
      // its default value.
      if (!File.Exists(filePath)) {
        Name = Path.GetFileName(filePath);
      }
      else {
        FileInfo fi = new FileInfo(filePath);
        Name = fi.Name;
        LastWriteTime = fi.LastWriteTime;
        Length = fi.Length;
      }
    }

    public string Name
    {
      get { return name; }
      set { name = value; }
    }
    public long Length
    {
      get { return length; }
      set { length = value; }
    }
    public DateTime LastWriteTime
    {
      get { return lastWriteTime; }
      set { lastWriteTime = value; }
    }
  }
}
