// Stand-in for a game's exe: it prints how the launcher started it, then exits after a few
// seconds, as a game that the player closes.
using System;
using System.Threading;

namespace DorleLia.Game
{
    static class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("game: started with " + string.Join(" ", args));
            Console.WriteLine("game: working folder " + Environment.CurrentDirectory);
            Thread.Sleep(4000);
            Console.WriteLine("game: closed");
        }
    }
}
