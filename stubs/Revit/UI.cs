// Stand-in for Revit's UI API (RevitAPIUI.dll), and Host, which does Revit's part for the add-in.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Events;
using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Media;
using System.Xml.Linq;

namespace Autodesk.Revit.UI;

public enum Result { Succeeded, Failed, Cancelled }
public enum UITheme { Light, Dark }
public enum ContextualHelpType { Url }
public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }
public enum TaskDialogResult { Close = 8, CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }
public enum TaskDialogCommonButtons { Close = 32 }
public interface IExternalApplication { Result OnStartup(UIControlledApplication a); Result OnShutdown(UIControlledApplication a); }
public interface IExternalCommand { Result Execute(ExternalCommandData d, ref string message, ElementSet elements); }
public interface IExternalCommandAvailability { bool IsCommandAvailable(UIApplication a, CategorySet c); }
public interface IExternalEventHandler { void Execute(UIApplication a); string GetName(); }
public static class UIThemeManager { public static UITheme CurrentTheme { get; set; } }
public class ExternalCommandData { public UIApplication Application; }
public class ContextualHelp(ContextualHelpType t, string s) { }
public class UIDocument(Document d) { public Document Document = d; public Selection.Selection Selection = new(); }
public class UIApplication { public UIDocument ActiveUIDocument; public Application Application => Host.UI.ControlledApplication; }
/// <summary>
/// SetContextualHelp discards the help here.
/// </summary>
public class RibbonItemData(string name) { public string Name = name, ToolTip; public void SetContextualHelp(ContextualHelp h) { } }
public class PushButtonData(string name, string text, string assembly, string className) : RibbonItemData(name) { public string AssemblyName = assembly, ClassName = className, AvailabilityClassName; }
public class PulldownButtonData(string name, string text) : RibbonItemData(name) { }
public class RibbonItem { public string Name; public bool Visible = true; }
public class RibbonButton : RibbonItem { public ImageSource LargeImage, Image; }
public class PushButton : RibbonButton { public PushButtonData Data; }

public class PulldownButton : RibbonButton
{
	public List<PushButton> Items = new();
	public PushButton AddPushButton(PushButtonData d) { Items.Add(new() { Name = d.Name, Data = d }); return Items.Last(); }
	public void AddSeparator() { }
}

public class RibbonPanel
{
	public string Name, Title;
	public bool Visible = true;
	List<RibbonItem> items = new();
	public IList<RibbonItem> GetItems() => items;
	public RibbonItem AddItem(RibbonItemData d) { items.Add(d is PushButtonData p ? new PushButton { Data = p } : new PulldownButton()); items.Last().Name = d.Name; return items.Last(); }
}

public class UIControlledApplication
{
	public ControlledApplication ControlledApplication = new();
	public EventHandler<ThemeChangedEventArgs> ThemeChanged;
	public EventHandler<ViewActivatedEventArgs> ViewActivated;
	public List<RibbonPanel> Panels = new();
	/// <summary>
	/// This stub creates no tab, and CreateRibbonPanel ignores the tab name, whereas Revit adds the
	/// tab and places the panel on the named one.
	/// </summary>
	public void CreateRibbonTab(string name) { }
	public RibbonPanel CreateRibbonPanel(string tab, string name) { Panels.Add(new() { Name = name }); return Panels.Last(); }
}

public class TaskDialog(string title)
{
	public string MainInstruction, MainContent;
	public bool TitleAutoPrefix;
	public TaskDialogCommonButtons CommonButtons;
	public TaskDialogResult DefaultButton;
	List<string> links = new();
	public void AddCommandLink(TaskDialogCommandLinkId id, string text) => links.Add($"  {links.Count + 1}: {text}");
	public static TaskDialogResult Show(string title, string text) => new TaskDialog(title) { MainContent = text }.Show();

	/// <summary>
	/// Instead of showing a window, the dialog is printed to standard output and a link number is
	/// read from standard input; with no links or any other input it gives Close.
	/// </summary>
	public TaskDialogResult Show()
	{
		Console.WriteLine(string.Join("\n", new[] { $"[{title}]", MainInstruction, MainContent }.Concat(links).Where(s => s != null)));
		return links.Count > 0 && int.TryParse(Console.ReadLine(), out int n) && n > 0 && n <= links.Count ? (TaskDialogResult)(1000 + n) : TaskDialogResult.Close;
	}
}

public class ExternalEvent
{
	IExternalEventHandler handler;
	public static ExternalEvent Create(IExternalEventHandler h) => new() { handler = h };
	/// <summary>
	/// Queues the handler on Host.Q, to run on the host loop, and returns nothing, whereas Revit's
	/// Raise returns an ExternalEventRequest.
	/// </summary>
	public void Raise() => Host.Q.Add(() => handler.Execute(Host.App));
}

public static class Host
{
	public static UIControlledApplication UI = new();
	public static UIApplication App = new();
	public static BlockingCollection<Action> Q = new();
	public static bool Done;
	static IExternalApplication addin;

	public static Result Start(string manifest)
	{
		var x = XElement.Load(manifest).Element("AddIn");
		addin = (IExternalApplication)Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifest)), x.Element("Assembly").Value)).CreateInstance(x.Element("FullClassName").Value);
		return addin.OnStartup(UI);
	}

	static string Push(string name)
	{
		var b = UI.Panels.Where(p => p.Visible).SelectMany(p => p.GetItems()).Where(i => i.Visible).SelectMany(i => (i as PulldownButton)?.Items ?? new() { (PushButton)i }).FirstOrDefault(i => i.Name == name)?.Data;
		if (b == null) return "no such button";
		var a = Assembly.LoadFrom(b.AssemblyName.Replace('\\', '/'));
		string m = "";
		if (!(b.AvailabilityClassName == null ? App.ActiveUIDocument != null : ((IExternalCommandAvailability)a.CreateInstance(b.AvailabilityClassName)).IsCommandAvailable(App, new()))) return "not available";
		return $"{((IExternalCommand)a.CreateInstance(b.ClassName)).Execute(new() { Application = App }, ref m, new())}";
	}

	public static void Do(string line)
	{
		var w = line.Trim().Split(' ');
		string arg = line.Trim().Substring(w[0].Length).Trim(), r = arg;
		var doc = App.ActiveUIDocument?.Document;
		var ids = w.Skip(1).Select(s => new ElementId(long.TryParse(s, out long i) ? i : 0)).ToList();
		switch (w[0])
		{
			case "ribbon": r = string.Join("\n", UI.Panels.Where(p => p.Visible).Select(p => p.Name + ": " + string.Join(", ", p.GetItems().Where(i => i.Visible).Select(i => i.Name)))); break;
			case "push": r = $"{arg}: {Push(arg)}"; break;
			case "select": App.ActiveUIDocument.Selection.SetElementIds(ids); break;
			case "list": r = string.Join("\n", doc.Elements.Select(e => $"{e.I} {e.GetType().Name} {e.Name} {string.Join("|", e.P.Values)}")); break;
			case "save": File.WriteAllText(r = arg == "" ? doc.PathName : arg, doc.Write()); break;
			case "theme": UIThemeManager.CurrentTheme = arg == "dark" ? UITheme.Dark : UITheme.Light; UI.ThemeChanged?.Invoke(App, new()); break;
			case "open":
				App.ActiveUIDocument = new(doc = Document.Read(File.ReadAllText(arg)));
				doc.PathName = arg;
				UI.ViewActivated?.Invoke(App, new());
				break;
			case "delete": ids.ForEach(doc.Delete); doc.Commit(); break;
			case "quit": r = $"OnShutdown {addin.OnShutdown(UI)}"; Done = true; break;
			default: r = "unknown command"; break;
		}
		Console.WriteLine($"{w[0]}: {r}");
	}
}
