/*
 * Pairs a folder name with a list of file descriptions; the list stays null until it is assigned.
 */
using System.Collections.Generic;

namespace DravoVo.Hub {
  public class MeetingFolder {
    string name;
    List<MeetingFileInfo> files;
    public string Name
    {
      get
      {
        return name;
      }
      set
      {
        name = value;
      }
    }
    public List<MeetingFileInfo> Files
    {
      get
      {
        return files;
      }
      set
      {
        files = value;
      }
    }
  }
}
