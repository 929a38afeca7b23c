// Stand-in for the bundled Node runtime, Site\runtime\node.exe. Mono runs it as a managed program
// (the payload's zip keeps no execute bit), and it replaces itself with the machine's node on the
// same arguments, so the process id that the launcher started is the one that listens.
using System;
using System.Runtime.InteropServices;

static class Node {
    [DllImport("libc", SetLastError = true)]
    static extern int execvp(string file, string[] argv);

    static int Main(string[] args) {
        string[] argv = new string[args.Length + 2];
        argv[0] = "node";
        args.CopyTo(argv, 1);
        execvp("node", argv);
        Console.Error.WriteLine("node could not be started (errno " + Marshal.GetLastWin32Error() + ")");
        return 127;
    }
}
