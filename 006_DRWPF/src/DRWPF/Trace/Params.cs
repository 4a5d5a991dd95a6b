

/*
 * Holds a per-thread flag; each thread sees false until it sets it.
 */
using System;


namespace DRWPF.Trace {
    public class Params {

        [ThreadStatic] public static bool Ignore_3 = false;
    }
}
