// Stand-in for Revit's UI API (RevitAPIUI.dll), and Host, which does Revit's part: it loads an add-in from its
// manifest, opens models, builds the ribbon the add-in asks for and pushes its buttons as Revit does.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Xml.Linq;

namespace Autodesk.Revit.UI.Events
{
    public class ThemeChangedEventArgs : EventArgs { }
    public class ViewActivatedEventArgs : RevitAPIPostEventArgs { }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        ICollection<ElementId> ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => ids;
        public void SetElementIds(ICollection<ElementId> i) => ids = i;

        // Reads "X Y" from the host's input.
        public XYZ PickPoint(string prompt)
        {
            Console.WriteLine(prompt);
            var v = Console.ReadLine().Split(' ').Select(double.Parse).ToArray();
            return new XYZ(v[0], v[1], 0);
        }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }
    public enum UITheme { Light, Dark }
    public enum ContextualHelpType { Url }
    public enum ExternalEventRequest { Accepted }
    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }
    public enum TaskDialogResult { None, Close = 8, CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }
    public enum TaskDialogCommonButtons { None, Close = 32 }
    public interface IExternalApplication { Result OnStartup(UIControlledApplication a); Result OnShutdown(UIControlledApplication a); }
    public interface IExternalCommand { Result Execute(ExternalCommandData d, ref string message, ElementSet elements); }
    public interface IExternalCommandAvailability { bool IsCommandAvailable(UIApplication a, CategorySet c); }
    public interface IExternalEventHandler { void Execute(UIApplication a); string GetName(); }
    public static class UIThemeManager { public static UITheme CurrentTheme { get; set; } }
    public class ExternalCommandData { public UIApplication Application; }
    public class ContextualHelp { public ContextualHelp(ContextualHelpType t, string s) { } }

    public class UIApplication
    {
        public UIDocument ActiveUIDocument;
        public Application Application => Host.UI.ControlledApplication;
    }

    public class UIDocument
    {
        public Document Document;
        public Selection.Selection Selection = new Selection.Selection();
        public UIDocument(Document d) { Document = d; }
    }

    public class UIControlledApplication
    {
        public ControlledApplication ControlledApplication = new ControlledApplication();
        public EventHandler<ThemeChangedEventArgs> ThemeChanged;
        public EventHandler<ViewActivatedEventArgs> ViewActivated;
        public List<RibbonPanel> Panels = new List<RibbonPanel>();
        public void CreateRibbonTab(string name) { }
        public RibbonPanel CreateRibbonPanel(string tab, string name) { var p = new RibbonPanel { Name = name }; Panels.Add(p); return p; }
    }

    public abstract class RibbonItemData
    {
        public string Name, Text, ToolTip;
        public void SetContextualHelp(ContextualHelp h) { }
    }

    public class PushButtonData : RibbonItemData
    {
        public string AssemblyName, ClassName, AvailabilityClassName;
        public PushButtonData(string n, string t, string a, string c) { Name = n; Text = t; AssemblyName = a; ClassName = c; }
    }

    public class PulldownButtonData : RibbonItemData { public PulldownButtonData(string n, string t) { Name = n; Text = t; } }
    public class RibbonItem { public string Name; public bool Visible = true; }
    public class RibbonButton : RibbonItem { public ImageSource LargeImage, Image; }
    public class PushButton : RibbonButton { public PushButtonData Data; }

    public class PulldownButton : RibbonButton
    {
        public List<PushButton> Items = new List<PushButton>();
        public PushButton AddPushButton(PushButtonData d) { var b = new PushButton { Name = d.Name, Data = d }; Items.Add(b); return b; }
        public void AddSeparator() { }
    }

    public class RibbonPanel
    {
        public string Name, Title;
        public bool Visible = true;
        List<RibbonItem> items = new List<RibbonItem>();
        public IList<RibbonItem> GetItems() => items;

        public RibbonItem AddItem(RibbonItemData d)
        {
            RibbonItem i = d is PushButtonData p ? new PushButton { Data = p } : new PulldownButton();
            i.Name = d.Name;
            items.Add(i);
            return i;
        }
    }

    // Writes to standard output; with command links, reads the chosen link's number from standard input.
    public class TaskDialog
    {
        public string Title, MainInstruction, MainContent;
        public bool TitleAutoPrefix;
        public TaskDialogCommonButtons CommonButtons;
        public TaskDialogResult DefaultButton;
        List<string> links = new List<string>();
        public TaskDialog(string title) { Title = title; }
        public void AddCommandLink(TaskDialogCommandLinkId id, string text) => links.Add(text);
        public static TaskDialogResult Show(string title, string text) => new TaskDialog(title) { MainContent = text }.Show();

        public TaskDialogResult Show()
        {
            Console.WriteLine($"[{Title}] {MainInstruction}\n{MainContent}".Trim());
            for (int i = 0; i < links.Count; i++) Console.WriteLine($"  {i + 1}: {links[i]}");
            return links.Count > 0 && int.TryParse(Console.ReadLine(), out int n) && n > 0 && n <= links.Count ? (TaskDialogResult)(1000 + n) : TaskDialogResult.Close;
        }
    }

    public class ExternalEvent
    {
        IExternalEventHandler h;
        public static ExternalEvent Create(IExternalEventHandler h) => new ExternalEvent { h = h };
        public ExternalEventRequest Raise() { Host.Q.Add(() => h.Execute(Host.App)); return ExternalEventRequest.Accepted; }
    }

    // Revit's part. Q holds raised external events and the host program's commands, run in turn on one thread.
    public static class Host
    {
        public static UIControlledApplication UI = new UIControlledApplication();
        public static UIApplication App = new UIApplication();
        public static BlockingCollection<Action> Q = new BlockingCollection<Action>();
        public static bool Done;
        static IExternalApplication addin;

        public static Result Start(string manifest)
        {
            var x = XElement.Load(manifest).Element("AddIn");
            var a = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifest)), x.Element("Assembly").Value));
            addin = (IExternalApplication)a.CreateInstance(x.Element("FullClassName").Value);
            return addin.OnStartup(UI);
        }

        public static void Open(string file)
        {
            var d = Document.Read(File.ReadAllText(file));
            d.PathName = file;
            App.ActiveUIDocument = new UIDocument(d);
            UI.ControlledApplication.DocumentOpened?.Invoke(App.Application, new DocumentOpenedEventArgs { Document = d });
            UI.ViewActivated?.Invoke(App, new ViewActivatedEventArgs());
        }

        // Pushes a shown button as Revit does: availability first, then the command through its assembly.
        static string Push(string name)
        {
            var b = UI.Panels.Where(p => p.Visible).SelectMany(p => p.GetItems()).Where(i => i.Visible)
                .SelectMany(i => i is PulldownButton d ? d.Items : new List<PushButton> { i as PushButton }).FirstOrDefault(i => i?.Name == name)?.Data;
            if (b == null) return "no such button";
            string f = b.AssemblyName.Replace('\\', '/'), m = "";
            bool ok = b.AvailabilityClassName == null ? App.ActiveUIDocument != null
                : ((IExternalCommandAvailability)Assembly.LoadFrom(f).CreateInstance(b.AvailabilityClassName)).IsCommandAvailable(App, new CategorySet());
            if (!ok) return "not available";
            return ((IExternalCommand)Assembly.LoadFrom(f).CreateInstance(b.ClassName)).Execute(new ExternalCommandData { Application = App }, ref m, new ElementSet()).ToString();
        }

        public static void Do(string line)
        {
            var w = line.Trim().Split(' ');
            string arg = line.Trim().Substring(w[0].Length).Trim(), r = arg;
            var doc = App.ActiveUIDocument?.Document;
            List<ElementId> Ids(int k) => w.Skip(k).Select(s => new ElementId(long.Parse(s))).ToList();
            switch (w[0])
            {
                case "ribbon":
                    foreach (var p in UI.Panels.Where(p => p.Visible))
                        Console.WriteLine(p.Name + ": " + string.Join(", ", p.GetItems().Where(i => i.Visible).Select(i => i is PulldownButton d ? $"{i.Name} [{string.Join(", ", d.Items.Select(b => b.Name))}]" : i.Name)));
                    break;
                case "push": r = $"{arg}: {Push(arg)}"; break;
                case "open": Open(arg); break;
                case "select": App.ActiveUIDocument.Selection.SetElementIds(Ids(1)); break;
                case "list":
                    foreach (var e in doc.Elements) Console.WriteLine($"{e.I} {e.GetType().Name} {e.Name} {JsonConvert.SerializeObject(e.P)}");
                    break;
                case "save": File.WriteAllText(r = arg == "" ? doc.PathName : arg, doc.Write()); break;
                case "theme":
                    UIThemeManager.CurrentTheme = arg == "dark" ? UITheme.Dark : UITheme.Light;
                    UI.ThemeChanged?.Invoke(App, new ThemeChangedEventArgs());
                    break;
                case "delete": Ids(1).ForEach(i => doc.Delete(i)); doc.Changed(); break;
                case "copy":
                    foreach (var i in Ids(3))
                    {
                        var c = doc.Copy(doc.GetElement(i));
                        if (c is TextNote n) n.Coord = new XYZ(n.Coord.X + double.Parse(w[1]), n.Coord.Y + double.Parse(w[2]), 0);
                        r = $"{i} to {doc.Add(c).I}";
                    }
                    doc.Changed();
                    break;
                case "quit": r = "OnShutdown " + addin.OnShutdown(UI); Done = true; break;
                default: r = "unknown command"; break;
            }
            Console.WriteLine($"{w[0]}: {r}");
        }
    }
}
