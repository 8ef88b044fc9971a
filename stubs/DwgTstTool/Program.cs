// Stand-in for the drawing viewer (DwgTstTool.exe), a host program that is not in this repo.
// It only says that it started and from which folder, then stays open until it is ended, so
// RepairTool's XP mode has a process to end and an exe to start again.
using System;
using System.Threading;

namespace DwgTstTool
{
    static class Program
    {
        public static void Main()
        {
            Console.WriteLine("DwgTstTool stand-in started in " + AppContext.BaseDirectory);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
