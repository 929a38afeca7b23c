// Stand-in for the bundled Node runtime, Site\runtime\node.exe. Mono first runs it as a managed
// program (the payload's zip keeps no execute bit). It puts the machine's node at its own path, as a
// hard link to node's real file or, where no link can be made, a copy with the execute bit, and
// exec's it from there on the same arguments: the process id that the launcher started is the one
// that listens, its image is Site\runtime\node.exe, and later starts run that binary directly.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

static class Node {
    [DllImport("libc", SetLastError = true)]
    static extern int execv(string path, string[] argv);
    [DllImport("libc", SetLastError = true)]
    static extern IntPtr realpath(string path, StringBuilder resolved);
    [DllImport("libc", SetLastError = true)]
    static extern int link(string existing, string created);
    [DllImport("libc", SetLastError = true)]
    static extern int chmod(string path, int mode);
    [DllImport("libc", SetLastError = true)]
    static extern int rename(string from, string to);

    static int Main(string[] args) {
        string self = Assembly.GetEntryAssembly().Location;
        string node = Array.Find(Environment.GetEnvironmentVariable("PATH").Split(':'), folder => File.Exists(Path.Combine(folder, "node")));
        StringBuilder real = new StringBuilder(4096);
        if (node == null || realpath(Path.Combine(node, "node"), real) == IntPtr.Zero) {
            Console.Error.WriteLine("node was not found on PATH");
            return 127;
        }
        string beside = self + "." + System.Diagnostics.Process.GetCurrentProcess().Id + ".tmp";
        if (link(real.ToString(), beside) != 0) {
            File.Copy(real.ToString(), beside, true);
            chmod(beside, Convert.ToInt32("755", 8));
        }
        string[] argv = new string[args.Length + 2];
        argv[0] = self;
        args.CopyTo(argv, 1);
        if (rename(beside, self) == 0) {
            execv(self, argv);
        }
        Console.Error.WriteLine("node could not be started (errno " + Marshal.GetLastWin32Error() + ")");
        return 127;
    }
}
