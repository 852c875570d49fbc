using Autodesk.Revit.ApplicationServices;
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Tasks;

namespace ZallaNix.Utilities;

// The base of every command: refuses to run when startup failed, checks for updates once a session, notes the
// command, and reports what it throws.
public abstract class DMCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiApp = commandData.Application;
        if (!Main.bStartupComplete)
        {
            DMUtil.MessageBoxWarning("AeroBIM did not start, so its commands can't run. Restart Revit to try again.");
            return Result.Failed;
        }
        try
        {
            Version.Check(false, uiApp.Application);
            DMAnalytics.Note(GetType().Name);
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

    protected static Result Done(string sMessage)
    {
        DMUtil.MessageBox(sMessage);
        return Result.Succeeded;
    }

    public static void HandleException(string sWhere, Application app, Exception ex)
    {
        LogHandledException(sWhere, ex);
        DMUtil.MessageBoxWarning($"{sWhere} failed: {ex.Message}");
    }

    public static void LogHandledException(string sWhere, Exception ex) => File.AppendAllText(Path.Combine(Path.GetTempPath(), "AeroBIM.log"), $"{DateTime.Now:s} {sWhere}: {ex}\n");
}

// The tab's panels, and the items shown in family documents only, or always.
public static class DMRibbon
{
    private static List<(string tab, RibbonPanel panel)> panels = new();
    private static HashSet<RibbonItem> familyItems = new(), helpItems = new();

    public static void CreateTab(UIControlledApplication app, string sTab) => app.CreateRibbonTab(sTab);

    public static RibbonPanel CreatePanel(UIControlledApplication app, string sTab, string sName)
    {
        panels.Add((sTab, app.CreateRibbonPanel(sTab, sName)));
        return panels.Last().panel;
    }

    public static T MarkFamily<T>(T item) where T : RibbonItem { if (item != null) familyItems.Add(item); return item; }

    public static T MarkHelp<T>(T item) where T : RibbonItem { helpItems.Add(item); return item; }

    // A panel shows when its name ends with the suffix and it holds an item to show.
    public static void ApplyVisibility(string sTab, string sSuffix, bool bFamily)
    {
        foreach (var p in panels.Where(p => p.tab == sTab).Select(p => p.panel))
        {
            foreach (var item in p.GetItems()) item.Visible = helpItems.Contains(item) || familyItems.Contains(item) == bFamily;
            p.Visible = p.Name.EndsWith(sSuffix) && p.GetItems().Any(i => i.Visible);
        }
    }
}

// Notes the session and the commands used in a local file; nothing is sent.
public static class DMAnalytics
{
    private static StringBuilder notes = new();

    public static void Init(ControlledApplication app) => Note($"session Revit {app.VersionNumber} AeroBIM {Version.Build}");

    public static void Note(string s) => notes.AppendLine($"{DateTime.Now:s} {s}");

    public static void Flush()
    {
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "AeroBIM-analytics.log"), $"{notes}");
        notes.Clear();
    }
}

public static class ComObjectCleanup
{
    public static void Install() => AppDomain.CurrentDomain.ProcessExit += (s, e) => { GC.Collect(); GC.WaitForPendingFinalizers(); };
}

// Runs work from another thread in Revit's API context, and hands back its result.
public class DMExternalEventHandlerSingleton : IExternalEventHandler
{
    private static DMExternalEventHandlerSingleton instance;
    private ExternalEvent externalEvent;
    private ConcurrentQueue<Action<UIApplication>> work = new();

    public static DMExternalEventHandlerSingleton Instance()
    {
        if (instance == null)
        {
            instance = new();
            instance.externalEvent = ExternalEvent.Create(instance);
        }
        return instance;
    }

    public T Run<T>(Func<UIApplication, T> f)
    {
        var result = new TaskCompletionSource<T>();
        work.Enqueue(uiApp => { try { result.SetResult(f(uiApp)); } catch (Exception ex) { result.SetException(ex); } });
        externalEvent.Raise();
        return result.Task.GetAwaiter().GetResult();
    }

    public void Execute(UIApplication uiApp) { while (work.TryDequeue(out var w)) w(uiApp); }

    public string GetName() => "AeroBIM";
}
