// Stand-in for the device's \Tools\PowerReset.exe: there is no device here to power-reset.
using System;

namespace PowerReset {
    static class Program {
        static void Main() {
            Console.WriteLine("PowerReset: the device restarts now.");
        }
    }
}
