// Stand-in for the Java runtime's javaw.exe (not part of this project): it runs no jar, it only
// appends its arguments, each inside [ ], as one line to javaw.log in its working directory.
using System;
using System.IO;

internal static class Javaw {
    private static int Main(string[] args) {
        File.AppendAllText("javaw.log", string.Join(" ", Array.ConvertAll(args, a => "[" + a + "]")) + Environment.NewLine);
        return 0;
    }
}
