/*
 * Starts or ends a name in both PT's nested trace and ST's cumulative timers at once.
 */
using System.Collections.Concurrent;

using System.Diagnostics.CodeAnalysis;

public static class PTST {
    public static void Start(string name) {
        PT.Start(name);
        ST.Start(name);
    }

    public static void End(string name) {
        PT.End();
        ST.End(name);
    }
}
