using System.Runtime.InteropServices;

namespace Cove.Desktop {
internal sealed partial class TaskbarCalls {
  /// <summary>
  /// The shell's TaskbarList coclass (CLSID_TaskbarList). Creating it gives the object that Sync
  /// casts to ITaskbarList3.
  /// </summary>
  [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090"), ClassInterface(ClassInterfaceType.None)]
  private class TaskbarList { }
}
}
