/*
 * Ribbon commands that edit the data pipe sizing reads and that start the calculation. The data is
 * stored as JSON on elements through DMUtil.Get and Put: PipeData on pipes, a per-connector Load
 * list on a fixture instance, a TypeLoads list per family type on a family, and Settings on
 * project information. Each editor shows its object in DMUtil.Edit and writes it back in one
 * transaction only when the user confirms.
 */
namespace ZallaNix.PipeSizing;

public class cmd_PipeSizing_1_Calculate : DMCommand
{
	public const string name = "Calculate";

	protected override Result Run(UIApplication uiApp, Document doc)
	{
		// Only the first selected pipe is used. Sizing walks the connected network outward from
		// it.
		var pipe = Selected(uiApp).OfType<Pipe>().FirstOrDefault();
		if (pipe == null) return Done("Select the first pipe of the run.");
		var unsized = new List<long>();
		int count = Sizing.Calculate(doc, pipe, unsized).Count;
		return Done($"Sized {count} pipes." + (unsized.Count > 0 ? $"\nNo sizing table for the system type of pipes {string.Join(", ", unsized)}." : ""));
	}
}

public class cmd_PipeSizing_2_ElementEdit : DMCommand
{
	public const string name = "Element Edit";

	protected override Result Run(UIApplication uiApp, Document doc)
	{
		var selected = Selected(uiApp);
		var targets = selected.OfType<Pipe>().ToList<Element>();
		var fixture = selected.OfType<FamilyInstance>().FirstOrDefault();
		// When pipes are selected, the first pipe's data is shown and then written to every
		// selected pipe, and any selected fixture is ignored.
		object edit = targets.Count > 0 ? DMUtil.Get<PipeData>(targets[0]) ?? new() : null;
		if (edit == null && fixture != null)
		{
			targets.Add(fixture);
			// A fixture without stored loads gets one empty Load for each connector, so the grid
			// lists every connector.
			edit = new TypeLoads { Name = fixture.Name, Connectors = ConnectorLoadsTracker.Read(fixture) ?? fixture.MEPModel.ConnectorManager.Connectors.Select(c => new Load()).ToList() };
		}
		if (edit == null) return Done("Select pipes or a fixture.");
		// For a fixture only the connector list is stored on the instance, which is the form
		// ConnectorLoadsTracker.Read checks first.
		return DMUtil.Edit(edit, name) ? DMUtil.Transact(doc, name, () => targets.ForEach(e => DMUtil.Put(e, (edit as TypeLoads)?.Connectors ?? edit))) : Result.Cancelled;
	}
}

public class cmd_Family_1_FamilyEdit : DMCommand
{
	public const string name = "Family Edit";

	protected override Result Run(UIApplication uiApp, Document doc) => Edit(doc) ? Result.Succeeded : Result.Cancelled;

	public static bool Edit(Document famDoc)
	{
		// Every family type gets the same number of loads, one for each connector element in the
		// family.
		int count = new FilteredElementCollector(famDoc).OfClass(typeof(ConnectorElement)).Count();
		var have = DMUtil.Get<List<TypeLoads>>(famDoc.OwnerFamily) ?? new();
		// Stored loads are matched to family types by name. Types without a match start empty, and
		// stored entries for types that no longer exist are dropped on save.
		var loads = new FamilyLoads { Types = famDoc.FamilyManager.Types.Cast<FamilyType>().Select(ft => have.Find(h => h.Name == ft.Name) ?? new() { Name = ft.Name, Connectors = Enumerable.Range(0, count).Select(i => new Load()).ToList() }).ToList() };
		// The && skips the transaction when the user cancels.
		return DMUtil.Edit(loads, name) && DMUtil.Transact(famDoc, name, () => DMUtil.Put(famDoc.OwnerFamily, loads.Types)) == Result.Succeeded;
	}
}

public class cmd_PipeSizing_3_FamilyEdit : DMCommand, IFamilyLoadOptions
{
	public const string name = "Family Edit";

	protected override Result Run(UIApplication uiApp, Document doc)
	{
		var fixture = Selected(uiApp).OfType<FamilyInstance>().FirstOrDefault();
		if (fixture == null) return Done("Select a fixture.");
		var famDoc = doc.EditFamily(fixture.Symbol.Family);
		bool bEdited = cmd_Family_1_FamilyEdit.Edit(famDoc);
		// The family is loaded back only after a confirmed edit. The family document is closed
		// without saving in both cases.
		if (bEdited) famDoc.LoadFamily(doc, this);
		famDoc.Close(false);
		return bEdited ? Result.Succeeded : Result.Cancelled;
	}

	/// <summary>
	/// The assignment also returns true, so the load always proceeds and overwrites parameter
	/// values with the edited family's.
	/// </summary>
	public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues) => overwriteParameterValues = true;
}

public class cmd_PipeSizing_6_Settings : DMCommand
{
	public const string name = "Settings";
	/// <summary>
	/// The pattern binds the loaded settings to s, so the same object that was edited is the one
	/// saved.
	/// </summary>
	protected override Result Run(UIApplication uiApp, Document doc) => Settings.Load(doc) is var s && DMUtil.Edit(s, name) ? s.Save(doc, name) : Result.Cancelled;
}
