// Stand-in for the product that the launcher starts: it writes the arguments it was started
// with, one a line, to arguments.txt beside its version folder (a file inside that folder would
// fail the check sums of the next launch), and ends.
using System;
using System.IO;

public static class Client
{
    public static void Main(string[] args)
    {
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "arguments.txt"), args);
    }
}
