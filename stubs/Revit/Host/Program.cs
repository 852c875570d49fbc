// Stand-in for Revit.exe: mono Revit.exe ADDIN [MODEL.json], then one command a line on standard input.
using Autodesk.Revit.UI;
using System;
using System.Threading;

class Program
{
    [STAThread]
    static void Main(string[] a)
    {
        Console.WriteLine("OnStartup: " + Host.Start(a[0]));
        if (a.Length > 1) Host.Do("open " + a[1]);
        new Thread(() =>
        {
            string l;
            while (!Host.Done && (l = Console.ReadLine()) != null)
            {
                var done = new ManualResetEventSlim();
                Host.Q.Add(() => { Host.Do(l); done.Set(); });
                done.Wait();
            }
            Host.Q.Add(() => { if (!Host.Done) Host.Do("quit"); });
        }) { IsBackground = true }.Start();
        while (!Host.Done) Host.Q.Take()();
    }
}
