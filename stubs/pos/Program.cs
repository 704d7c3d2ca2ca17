// Stand-in for pos.exe, the point-of-sale application that the updater restarts; the real one is
// a host program not held here. It writes the arguments it was started with, one a line, to
// pos.log in its working folder, and does nothing else.
using System.IO;

namespace pos
{
    class Program
    {
        static void Main(string[] args)
        {
            File.WriteAllLines("pos.log", args);
        }
    }
}
