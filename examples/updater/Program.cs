using lib;
using System;
using System.Threading;

namespace example
{
    // Usage: updater <host> <app> <checklist> <appName>; installs into the current folder.
    class Program
    {
        static void Main(string[] args)
        {
            ManualResetEvent done = new ManualResetEvent(false);
            CG.updateTime += () => Console.WriteLine(CG.loadContent + " " + CG.loadInfo);
            CG.closed += () => done.Set();

            CG.GetJson(args[0], args[1], args[2], args[3]);
            CG.UpdateStart();

            done.WaitOne();
        }
    }
}
