/*
 * Adds the file's raw contents, as a byte array, to its description.
 */
using System;
using DravoVo.Utils;

namespace DravoVo.Hub {
  public class MeetingFile: MeetingFileInfo {
    byte[] data;

    public byte[] Byte
    {
      get { return data; }
      set { data = value; }
    }
  }
}
