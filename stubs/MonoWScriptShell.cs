// Mono stand-in, compiled into Setup only off Windows: Mono has no COM, so Type.GetTypeFromProgID("WScript.Shell")
// throws. This global Type answers the class of this program that carries the ProgId, as COM activation would,
// and WScriptShell stands in for the Windows Shell's shortcut object: Save() writes the target and working folder.
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

static class Type {
    internal static System.Type GetTypeFromProgID(string progID) {
        return typeof(Type).Assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().Any(a => a.Value == progID));
    }
}

[ProgId("WScript.Shell")]
public sealed class WScriptShell {
    public Shortcut CreateShortcut(string path) { return new Shortcut { path = path }; }
    public sealed class Shortcut {
        internal string path;
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public void Save() { File.WriteAllText(path, "TargetPath=" + TargetPath + "\nWorkingDirectory=" + WorkingDirectory + "\n"); }
    }
}
