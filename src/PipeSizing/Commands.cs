using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;
using ZallaNix.Utilities;

namespace ZallaNix.PipeSizing
{
    public class cmd_PipeSizing_1_Calculate : DMCommand
    {
        public const string name = "Calculate";

        protected override Result Run(UIApplication uiApp)
        {
            var doc = uiApp.ActiveUIDocument.Document;
            var pipe = uiApp.ActiveUIDocument.Selection.GetElementIds().Select(doc.GetElement).OfType<Pipe>().FirstOrDefault();
            if (pipe == null)
            {
                DMUtil.MessageBox("Select the first pipe of the run to size.");
                return Result.Cancelled;
            }
            var unsized = new List<long>();
            var results = Sizing.Calculate(doc, pipe, unsized);
            DMUtil.MessageBox($"Sized {results.Count} pipes." + (unsized.Count > 0 ? $"\nNot sized, as their system type has no sizing table: pipes {string.Join(", ", unsized)}" : ""));
            return Result.Succeeded;
        }
    }

    public class cmd_PipeSizing_2_ElementEdit : DMCommand
    {
        public const string name = "Element Edit";

        protected override Result Run(UIApplication uiApp)
        {
            var doc = uiApp.ActiveUIDocument.Document;
            var selected = uiApp.ActiveUIDocument.Selection.GetElementIds().Select(doc.GetElement).ToList();
            var targets = selected.OfType<Pipe>().ToList<Element>();
            var fixture = selected.OfType<FamilyInstance>().FirstOrDefault();
            object edit;
            if (targets.Count > 0)
            {
                edit = DMUtil.Get<PipeData>(targets[0]) ?? new PipeData();
            }
            else if (fixture != null)
            {
                targets.Add(fixture);
                edit = new TypeLoads { Name = fixture.Name, Connectors = ConnectorLoadsTracker.Read(fixture) ?? fixture.MEPModel.ConnectorManager.Connectors.Select(c => new Load()).ToList() };
            }
            else
            {
                DMUtil.MessageBox("Select pipes or a fixture to edit.");
                return Result.Cancelled;
            }
            if (!DMUtil.Edit(edit, name))
            {
                return Result.Cancelled;
            }
            using (var t = new Transaction(doc, name))
            {
                t.Start();
                targets.ForEach(e => DMUtil.Put(e, (edit as TypeLoads)?.Connectors ?? edit));
                t.Commit();
            }
            return Result.Succeeded;
        }
    }

    public class cmd_Family_1_FamilyEdit : DMCommand
    {
        public const string name = "Family Edit";

        protected override Result Run(UIApplication uiApp) => Edit(uiApp.ActiveUIDocument.Document) ? Result.Succeeded : Result.Cancelled;

        // Edits a family document's loads per type and connector, kept on its OwnerFamily.
        public static bool Edit(Document famDoc)
        {
            int count = new FilteredElementCollector(famDoc).OfClass(typeof(ConnectorElement)).Count();
            var have = DMUtil.Get<List<TypeLoads>>(famDoc.OwnerFamily) ?? new List<TypeLoads>();
            var loads = new FamilyLoads
            {
                Types = famDoc.FamilyManager.Types.Cast<FamilyType>().Select(ft => have.FirstOrDefault(h => h.Name == ft.Name)
                    ?? new TypeLoads { Name = ft.Name, Connectors = Enumerable.Range(0, count).Select(i => new Load()).ToList() }).ToList()
            };
            if (!DMUtil.Edit(loads, name))
            {
                return false;
            }
            using (var t = new Transaction(famDoc, name))
            {
                t.Start();
                DMUtil.Put(famDoc.OwnerFamily, loads.Types);
                t.Commit();
            }
            return true;
        }
    }

    public class cmd_PipeSizing_3_FamilyEdit : DMCommand
    {
        public const string name = "Family Edit";

        protected override Result Run(UIApplication uiApp)
        {
            var doc = uiApp.ActiveUIDocument.Document;
            var fixture = uiApp.ActiveUIDocument.Selection.GetElementIds().Select(doc.GetElement).OfType<FamilyInstance>().FirstOrDefault();
            if (fixture == null)
            {
                DMUtil.MessageBox("Select a fixture to edit its family.");
                return Result.Cancelled;
            }
            var famDoc = doc.EditFamily(fixture.Symbol.Family);
            bool bEdited = cmd_Family_1_FamilyEdit.Edit(famDoc);
            if (bEdited)
            {
                famDoc.LoadFamily(doc, new OverwriteValues());
            }
            famDoc.Close(false);
            return bEdited ? Result.Succeeded : Result.Cancelled;
        }

        private class OverwriteValues : IFamilyLoadOptions
        {
            public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
            {
                overwriteParameterValues = true;
                return true;
            }
        }
    }

    public class cmd_PipeSizing_6_Settings : DMCommand
    {
        public const string name = "Settings";

        protected override Result Run(UIApplication uiApp) => Settings.Edit(uiApp.ActiveUIDocument.Document, name, s => s) ? Result.Succeeded : Result.Cancelled;
    }

    public class cmd_Customization_2_ProjectOptions : DMCommand
    {
        public const string name = "Project Options";

        protected override Result Run(UIApplication uiApp) => Settings.Edit(uiApp.ActiveUIDocument.Document, name, s => s.Options) ? Result.Succeeded : Result.Cancelled;
    }
}
