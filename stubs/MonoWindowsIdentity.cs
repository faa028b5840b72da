// Mono stand-in, compiled only off Windows: Mono's WindowsIdentity.User throws NotImplementedException.
// It answers the current Unix user as the SID S-1-22-1-<uid>, enough for DesktopApp.Main's mutex name.
using System.Runtime.InteropServices;

namespace System.Security.Principal {
    sealed class WindowsIdentity {
        [DllImport("libc")] static extern uint getuid();
        internal sealed class Identifier { internal string Value; }
        internal readonly Identifier User = new Identifier { Value = "S-1-22-1-" + getuid() };
        internal static WindowsIdentity GetCurrent() { return new WindowsIdentity(); }
    }
}
