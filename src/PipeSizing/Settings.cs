/*
 * The pipe-sizing settings tree and the small records stored on elements. Settings holds system
 * types. Within a system type, a sizing table names a load category, which names a demand curve,
 * and all of these are matched by name. Settings lives as JSON on the project information element,
 * and a model with none stored loads an empty Settings.
 */
namespace ZallaNix.PipeSizing;

public class Settings
{
	public List<SystemType> SystemTypes { get; set; } = new();

	public static Settings Load(Document doc) => DMUtil.Get<Settings>(doc.ProjectInformation) ?? new();

	/// <summary>
	/// Saving replaces the whole stored object in its own transaction.
	/// </summary>
	public Result Save(Document doc, string sName) => DMUtil.Transact(doc, sName, () => DMUtil.Put(doc.ProjectInformation, this));
}

public class SystemType
{
	public string Name { get; set; }
	public List<SizingTable> SizingTables { get; set; } = new();
	public List<LoadCategory> LoadCategories { get; set; } = new();
	public List<DemandCurve> DemandCurves { get; set; } = new();
}

public class SizingTable
{
	public string Name { get; set; }
	public string LoadCategory { get; set; }
	public List<Row> Rows { get; set; } = new();
}

/// <summary>
/// Size is in inches. Sizing picks the first row in list order whose MaxLoad is at least the
/// demand.
/// </summary>
public class Row { public double Size { get; set; } public double MaxLoad { get; set; } }
public class LoadCategory { public string Name { get; set; } public string DemandCurve { get; set; } }
public class DemandCurve { public string Name { get; set; } public List<CurvePoint> Points { get; set; } = new(); }
public class CurvePoint { public double Load { get; set; } public double Flow { get; set; } }
public class PipeData { public string SizingTable { get; set; } public bool SizeLock { get; set; } }
public class Load { public double FixtureUnits { get; set; } public double Flow { get; set; } }
public class TypeLoads { public string Name { get; set; } public List<Load> Connectors { get; set; } }
public class FamilyLoads { public List<TypeLoads> Types { get; set; } }
