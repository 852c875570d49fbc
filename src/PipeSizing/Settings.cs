using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using ZallaNix.Utilities;

namespace ZallaNix.PipeSizing;

// The project's settings, on ProjectInformation: per piping system type (by name), its sizing tables (Size in
// inches, MaxLoad in GPM), load categories and demand curves (fixture units to GPM).
public class Settings
{
    public List<SystemType> SystemTypes { get; set; } = new();
    public Options Options { get; set; } = new();

    public static Settings Load(Document doc) => DMUtil.Get<Settings>(doc.ProjectInformation) ?? new();

    // Edits the part that part picks, and saves the settings on OK.
    public static bool Edit(Document doc, string sName, Func<Settings, object> part)
    {
        var settings = Load(doc);
        if (!DMUtil.Edit(part(settings), sName)) return false;
        settings.Save(doc, sName);
        return true;
    }

    public void Save(Document doc, string sName)
    {
        using var t = new Transaction(doc, sName);
        t.Start();
        DMUtil.Put(doc.ProjectInformation, this);
        t.Commit();
    }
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
    public Format Format { get; set; } = new();
}

public class Row
{
    public double Size { get; set; }
    public double MaxLoad { get; set; }
}

public class Format
{
    public string Title { get; set; }
    public string SizeHeading { get; set; } = "Size";
    public string LoadHeading { get; set; } = "Max GPM";
    public double SizeWidth { get; set; } = 1;
    public double LoadWidth { get; set; } = 1.5;
}

public class LoadCategory
{
    public string Name { get; set; }
    public string DemandCurve { get; set; }
}

public class DemandCurve
{
    public string Name { get; set; }
    public List<CurvePoint> Points { get; set; } = new();
}

public class CurvePoint
{
    public double Load { get; set; }
    public double Flow { get; set; }
}

public class Options
{
    public double RowHeight { get; set; } = 0.5;
}

public class PipeData
{
    public string SizingTable { get; set; }
    public bool SizeLock { get; set; }
}

public class Load
{
    public double FixtureUnits { get; set; }
    public double Flow { get; set; }
}

// A family type's loads, one per piping connector in connector order.
public class TypeLoads
{
    public string Name { get; set; }
    public List<Load> Connectors { get; set; } = new();
}

public class FamilyLoads
{
    public List<TypeLoads> Types { get; set; }
}
