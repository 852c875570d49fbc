using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;
using ZallaNix.Utilities;

namespace ZallaNix.PipeSizing;

public class cmd_PipeSizing_1_Calculate : DMCommand
{
    public const string name = "Calculate";

    protected override Result Run(UIApplication uiApp, Document doc)
    {
        var pipe = uiApp.ActiveUIDocument.Selection.GetElementIds().Select(doc.GetElement).OfType<Pipe>().FirstOrDefault();
        if (pipe == null) return Done("Select the first pipe of the run to size.");
        var unsized = new List<long>();
        var results = Sizing.Calculate(doc, pipe, unsized);
        return Done($"Sized {results.Count} pipes." + (unsized.Count > 0 ? $"\nNot sized, as their system type has no sizing table: pipes {string.Join(", ", unsized)}" : ""));
    }
}

public class cmd_PipeSizing_2_ElementEdit : DMCommand
{
    public const string name = "Element Edit";

    // The selected pipes' sizing table and size lock, else the selected fixture's own loads.
    protected override Result Run(UIApplication uiApp, Document doc)
    {
        var selected = uiApp.ActiveUIDocument.Selection.GetElementIds().Select(doc.GetElement).ToList();
        var targets = selected.OfType<Pipe>().ToList<Element>();
        var fixture = selected.OfType<FamilyInstance>().FirstOrDefault();
        object edit = targets.Count > 0 ? DMUtil.Get<PipeData>(targets[0]) ?? new() : null;
        if (edit == null && fixture != null)
        {
            targets.Add(fixture);
            edit = new TypeLoads { Name = fixture.Name, Connectors = ConnectorLoadsTracker.Read(fixture) ?? fixture.MEPModel.ConnectorManager.Connectors.Select(c => new Load()).ToList() };
        }
        if (edit == null) return Done("Select pipes or a fixture to edit.");
        if (!DMUtil.Edit(edit, name)) return Result.Cancelled;
        using var t = new Transaction(doc, name);
        t.Start();
        targets.ForEach(e => DMUtil.Put(e, (edit as TypeLoads)?.Connectors ?? edit));
        t.Commit();
        return Result.Succeeded;
    }
}

public class cmd_Family_1_FamilyEdit : DMCommand
{
    public const string name = "Family Edit";

    protected override Result Run(UIApplication uiApp, Document doc) => Edit(doc) ? Result.Succeeded : Result.Cancelled;

    // Edits a family document's loads per type and connector, kept on its OwnerFamily.
    public static bool Edit(Document famDoc)
    {
        int count = new FilteredElementCollector(famDoc).OfClass(typeof(ConnectorElement)).Count();
        var have = DMUtil.Get<List<TypeLoads>>(famDoc.OwnerFamily) ?? new();
        var loads = new FamilyLoads
        {
            Types = famDoc.FamilyManager.Types.Cast<FamilyType>().Select(ft => have.Find(h => h.Name == ft.Name)
                ?? new() { Name = ft.Name, Connectors = Enumerable.Range(0, count).Select(i => new Load()).ToList() }).ToList()
        };
        if (!DMUtil.Edit(loads, name)) return false;
        using var t = new Transaction(famDoc, name);
        t.Start();
        DMUtil.Put(famDoc.OwnerFamily, loads.Types);
        t.Commit();
        return true;
    }
}

// Edits the selected fixture's family and loads it back into the project.
public class cmd_PipeSizing_3_FamilyEdit : DMCommand, IFamilyLoadOptions
{
    public const string name = "Family Edit";

    protected override Result Run(UIApplication uiApp, Document doc)
    {
        var fixture = uiApp.ActiveUIDocument.Selection.GetElementIds().Select(doc.GetElement).OfType<FamilyInstance>().FirstOrDefault();
        if (fixture == null) return Done("Select a fixture to edit its family.");
        var famDoc = doc.EditFamily(fixture.Symbol.Family);
        bool bEdited = cmd_Family_1_FamilyEdit.Edit(famDoc);
        if (bEdited) famDoc.LoadFamily(doc, this);
        famDoc.Close(false);
        return bEdited ? Result.Succeeded : Result.Cancelled;
    }

    public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues) => overwriteParameterValues = true;
}

public class cmd_PipeSizing_6_Settings : DMCommand
{
    public const string name = "Settings";

    protected override Result Run(UIApplication uiApp, Document doc) => Settings.Edit(doc, name, s => s) ? Result.Succeeded : Result.Cancelled;
}

public class cmd_Customization_2_ProjectOptions : DMCommand
{
    public const string name = "Project Options";

    protected override Result Run(UIApplication uiApp, Document doc) => Settings.Edit(doc, name, s => s.Options) ? Result.Succeeded : Result.Cancelled;
}
