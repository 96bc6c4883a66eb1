// Stand-in for the client RenveNix.SmartClient, the program that this updater serves and restarts.
// It is not the real client: it only prints its name and the arguments it was started with, and ends.
using System;

namespace RenveNix.SmartClient
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("RenveNix.SmartClient started with: " + string.Join(" ", args));
        }
    }
}
