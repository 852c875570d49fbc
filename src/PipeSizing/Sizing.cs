/*
 * Computes pipe sizes for a connected run. Calculate walks the network from a start pipe and sums
 * fixture units and direct flow from fixtures into each pipe. It then sizes every visited pipe
 * from the project settings inside one transaction. Fixture loads come through
 * ConnectorLoadsTracker, which caches them by document and element. Its DocumentChanged handler
 * drops entries that are modified or deleted, and that handler runs only after Register.
 */
namespace ZallaNix.PipeSizing;

public static class ConnectorLoadsTracker
{
	/// <summary>
	/// A null entry records a fixture with no stored loads, so that fixture is not read again.
	/// </summary>
	static Dictionary<Document, Dictionary<ElementId, List<Load>>> loads = new();

	public static void Register(UIControlledApplication app) => app.ControlledApplication.DocumentChanged += OnDocumentChanged;

	public static List<Load> Read(FamilyInstance fi)
	{
		var symbol = fi.Symbol;
		// Loads stored on the instance win. Otherwise the family's entry for the instance's type
		// name is used, and the result is null when neither exists.
		return DMUtil.Get<List<Load>>(fi) ?? (symbol.Family == null ? null : DMUtil.Get<List<TypeLoads>>(symbol.Family)?.Find(t => t.Name == symbol.Name)?.Connectors);
	}

	public static List<Load> Get(FamilyInstance fi)
	{
		if (!loads.TryGetValue(fi.Document, out var known)) loads[fi.Document] = known = new();
		return known.TryGetValue(fi.Id, out var l) ? l : known[fi.Id] = Read(fi);
	}

	static void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
	{
		if (!loads.TryGetValue(e.GetDocument(), out var known)) return;
		var changed = e.GetModifiedElementIds().Concat(e.GetDeletedElementIds()).ToList();
		// A changed family can alter the type loads of every instance, so the whole document cache
		// is cleared.
		if (changed.Any(id => e.GetDocument().GetElement(id) is Family)) known.Clear();
		changed.ForEach(id => known.Remove(id));
	}
}

public static class Sizing
{
	public static List<object> Calculate(Document doc, Pipe first, List<long> unsized)
	{
		var pipeLoads = new Dictionary<Pipe, Load>();
		// seen stops revisits, so a loop in the network is counted only once.
		Walk(first, null, new(), pipeLoads);
		var settings = Settings.Load(doc);
		var results = new List<object>();
		DMUtil.Transact(doc, cmd_PipeSizing_1_Calculate.name, () =>
		{
			foreach (var pl in pipeLoads)
			{
				var r = Size(pl.Key, pl.Value, settings);
				if (r == null) unsized.Add(pl.Key.Id.Value); else results.Add(r);
			}
		});
		return results;
	}

	static Load Walk(Element e, Connector from, HashSet<ElementId> seen, Dictionary<Pipe, Load> pipeLoads)
	{
		var sum = new Load();
		var fi = e as FamilyInstance;
		if (!seen.Add(e.Id)) return sum;
		// A fixture with loads returns the load of the connector it was reached through, and the
		// walk does not continue past it.
		if (fi != null && ConnectorLoadsTracker.Get(fi) is { Count: > 0 } fixture) return fixture[from.Id];
		foreach (Connector c in (fi?.MEPModel.ConnectorManager ?? ((MEPCurve)e).ConnectorManager).Connectors)
		{
			// The connector the walk arrived through is skipped, so the walk does not head back
			// upstream.
			foreach (Connector r in c.Id == from?.Id ? new() : c.AllRefs)
			{
				var l = Walk(r.Owner, r, seen, pipeLoads);
				sum.FixtureUnits += l.FixtureUnits;
				sum.Flow += l.Flow;
			}
		}
		// Each pipe records the sum of everything reached beyond it.
		if (e is Pipe p) pipeLoads[p] = sum;
		return sum;
	}

	public static double Demand(DemandCurve curve, double fixtureUnits)
	{
		var pts = curve.Points.OrderBy(p => p.Load).ToList();
		// i is -1 when the load is beyond the last point and 0 when it is at or below the first.
		// Both cases are clamped to the flow at that end.
		int i = pts.FindIndex(p => p.Load >= fixtureUnits);
		if (i < 1) return pts[i < 0 ? pts.Count - 1 : 0].Flow;
		// Linear interpolation. For example, points (10 FU, 8 GPM) and (20 FU, 12 GPM) with 15 FU
		// give 8 + 5 × 4 / 10 = 10 GPM.
		return pts[i - 1].Flow + (fixtureUnits - pts[i - 1].Load) * (pts[i].Flow - pts[i - 1].Flow) / (pts[i].Load - pts[i - 1].Load);
	}

	static object Size(Pipe p, Load load, Settings settings)
	{
		var st = settings.SystemTypes.Find(x => x.Name == p.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsValueString());
		var data = DMUtil.Get<PipeData>(p) ?? new();
		// The pipe's named table is used when its system type has it; otherwise that type's first
		// table is used.
		var table = st?.SizingTables.Find(x => x.Name == data.SizingTable) ?? st?.SizingTables.FirstOrDefault();
		if (!(table?.Rows.Count > 0)) return null;
		var curve = st.DemandCurves.Find(c => c.Name == st.LoadCategories.Find(x => x.Name == table.LoadCategory)?.DemandCurve);
		// Without a curve, fixture units count directly as flow. Direct flow is then added, so 15
		// FU on the curve above plus 2 GPM gives 12 GPM.
		double demand = (curve?.Points.Count > 0 ? Demand(curve, load.FixtureUnits) : load.FixtureUnits) + load.Flow;
		var diameter = p.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
		// A locked pipe keeps its diameter but still gets its labels. If no row is large enough,
		// the last row is used. Sizes are converted from inches to feet.
		if (!data.SizeLock) diameter.Set((table.Rows.Find(x => x.MaxLoad >= demand) ?? table.Rows.Last()).Size / 12);
		double size = diameter.AsDouble() * 12;
		p.get_Parameter(DMP.ABIM_Flow).Set(demand);
		p.get_Parameter(DMP.ABIM_FlowStep1Label).Set($"{load.FixtureUnits:0.##} FU" + (load.Flow > 0 ? $" + {load.Flow:0.##} GPM" : ""));
		p.get_Parameter(DMP.ABIM_FlowStep2Label).Set($"{demand:0.##} GPM");
		p.get_Parameter(DMP.ABIM_FlowLabel).Set($"{size:0.##}\" {demand:0.##} GPM");
		return new { Id = p.Id.Value, load.FixtureUnits, load.Flow, Demand = demand, Size = size };
	}
}
