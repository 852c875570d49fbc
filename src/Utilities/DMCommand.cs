/*
 * Shared support for commands and for work that comes from other threads. DMCommand.Execute stops
 * every command unless startup has completed. It then runs the update check and an analytics note
 * and calls the subclass's Run with the active document. Any exception becomes a log line, a
 * warning and a Failed result. DMRibbon records panels and tagged items so that ApplyVisibility
 * can switch between family and project buttons. DMExternalEventHandlerSingleton lets background
 * code queue a function for Revit's API context and wait for its result.
 */
using Autodesk.Revit.ApplicationServices;
using System.Collections.Concurrent;

namespace ZallaNix.Utilities;

public abstract class DMCommand : IExternalCommand
{
	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		var uiApp = commandData.Application;
		if (!Main.bStartupComplete) { DMUtil.MessageBoxWarning("AeroBIM did not start. Restart Revit."); return Result.Failed; }
		try
		{
			Version.Check(false, uiApp.Application);
			DMAnalytics.Note(GetType().Name);
			// doc is null when no model is open, so Run overrides receive null in that case.
			return Run(uiApp, uiApp.ActiveUIDocument?.Document);
		}
		catch (Exception ex)
		{
			HandleException(GetType().Name, uiApp.Application, ex);
			return Result.Failed;
		}
	}

	protected abstract Result Run(UIApplication uiApp, Document doc);

	protected static List<Element> Selected(UIApplication uiApp) => uiApp.ActiveUIDocument.Selection.GetElementIds().Select(uiApp.ActiveUIDocument.Document.GetElement).ToList();

	/// <summary>
	/// Done shows the message and reports Succeeded, so informational stops count as success.
	/// </summary>
	protected static Result Done(string sMessage) { DMUtil.MessageBox(sMessage); return Result.Succeeded; }

	public static void HandleException(string sWhere, Application app, Exception ex) { LogHandledException(sWhere, ex); DMUtil.MessageBoxWarning($"{sWhere} failed: {ex.Message}"); }

	/// <summary>
	/// Appends to a log file in the temp folder, with a sortable local timestamp.
	/// </summary>
	public static void LogHandledException(string sWhere, Exception ex) => File.AppendAllText(Path.GetTempPath() + "AeroBIM.log", $"{DateTime.Now:s} {sWhere}: {ex}\n");
}

public static class DMRibbon
{
	static List<RibbonPanel> panels = new();
	static HashSet<RibbonItem> familyItems = new(), helpItems = new();

	public static void CreateTab(UIControlledApplication app, string sTab) => app.CreateRibbonTab(sTab);

	public static RibbonPanel CreatePanel(UIControlledApplication app, string sTab, string sName) { panels.Add(app.CreateRibbonPanel(sTab, sName)); return panels.Last(); }

	public static T MarkFamily<T>(T item) where T : RibbonItem { familyItems.Add(item); return item; }

	public static T MarkHelp<T>(T item) where T : RibbonItem { helpItems.Add(item); return item; }

	public static void ApplyVisibility(string sTab, string sSuffix, bool bFamily)
	{
		foreach (var p in panels)
		{
			// Help items show in both modes. Other items show only when their family tag matches
			// the mode.
			foreach (var item in p.GetItems()) item.Visible = helpItems.Contains(item) || familyItems.Contains(item) == bFamily;
			// A panel shows only when its name ends with the mode's suffix and at least one of its
			// items is visible.
			p.Visible = p.Name.EndsWith(sSuffix) && p.GetItems().Any(i => i.Visible);
		}
	}
}

public static class DMAnalytics
{
	static string notes = "";

	public static void Init(ControlledApplication app) => Note($"session Revit {app.VersionNumber} AeroBIM {Version.Build}");
	/// <summary>
	/// Notes accumulate in memory until Flush appends them to a temp-folder log and clears them.
	/// </summary>
	public static void Note(string s) => notes += $"{DateTime.Now:s} {s}\n";

	public static void Flush() { File.AppendAllText(Path.GetTempPath() + "AeroBIM-analytics.log", notes); notes = ""; }
}

public static class ComObjectCleanup
{
	public static void Install() => AppDomain.CurrentDomain.ProcessExit += (s, e) => { GC.Collect(); GC.WaitForPendingFinalizers(); };
}

public class DMExternalEventHandlerSingleton : IExternalEventHandler
{
	static DMExternalEventHandlerSingleton instance;
	ExternalEvent externalEvent;
	ConcurrentQueue<Action<UIApplication>> work = new();

	public static DMExternalEventHandlerSingleton Instance()
	{
		// The instance is created on first use, and ExternalEvent.Create is a Revit API call made
		// at that moment.
		if (instance == null) (instance = new()).externalEvent = ExternalEvent.Create(instance);
		return instance;
	}

	public T Run<T>(Func<UIApplication, T> f)
	{
		var result = new TaskCompletionSource<T>();
		// Exceptions from f are stored in the task, so they rethrow in the waiting caller rather
		// than in Revit's handler.
		work.Enqueue(uiApp => { try { result.SetResult(f(uiApp)); } catch (Exception ex) { result.SetException(ex); } });
		externalEvent.Raise();
		// Blocks the calling thread until Revit runs the queued work. A caller on Revit's own API
		// thread would wait on itself.
		return result.Task.GetAwaiter().GetResult();
	}

	/// <summary>
	/// One raise runs everything queued so far.
	/// </summary>
	public void Execute(UIApplication uiApp) { while (work.TryDequeue(out var w)) w(uiApp); }
	public string GetName() => "AeroBIM";
}
