// Stand-in for Revit.exe: mono Revit.exe ADDIN [MODEL.json], then one command a line on standard input.
using Autodesk.Revit.UI;
using System.Threading;

Console.WriteLine("OnStartup: " + Host.Start(args[0]));
if (args.Length > 1) Host.Do("open " + args[1]);
new Thread(() =>
{
	for (string l; !Host.Done && (l = Console.ReadLine()) != null;)
	{
		var done = new ManualResetEventSlim();
		Host.Q.Add(() => { Host.Do(l); done.Set(); });
		done.Wait();
	}
	Host.Q.Add(() => Host.Do("quit"));
}) { IsBackground = true }.Start();
while (!Host.Done) Host.Q.Take()();
