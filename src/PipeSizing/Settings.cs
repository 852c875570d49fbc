using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using ZallaNix.Utilities;

namespace ZallaNix.PipeSizing
{
    /// <summary>
    /// The project's settings, kept on ProjectInformation: per piping system type, its sizing tables (size in
    /// inches, MaxLoad in GPM), load categories and demand curves (fixture units to GPM).
    /// </summary>
    public class Settings
    {
        public List<SystemType> SystemTypes { get; set; } = new List<SystemType>();
        public Options Options { get; set; } = new Options();

        public static Settings Load(Document doc) => DMUtil.Get<Settings>(doc.ProjectInformation) ?? new Settings();

        // Edits the part of the settings that part picks, and saves them on OK.
        public static bool Edit(Document doc, string sName, Func<Settings, object> part)
        {
            var settings = Load(doc);
            if (!DMUtil.Edit(part(settings), sName))
            {
                return false;
            }
            settings.Save(doc, sName);
            return true;
        }

        public void Save(Document doc, string sName)
        {
            using (var t = new Transaction(doc, sName))
            {
                t.Start();
                DMUtil.Put(doc.ProjectInformation, this);
                t.Commit();
            }
        }
    }

    public class SystemType
    {
        public string Name { get; set; }
        public List<SizingTable> SizingTables { get; set; } = new List<SizingTable>();
        public List<LoadCategory> LoadCategories { get; set; } = new List<LoadCategory>();
        public List<DemandCurve> DemandCurves { get; set; } = new List<DemandCurve>();
        public override string ToString() => Name;
    }

    public class SizingTable
    {
        public string Name { get; set; }
        public string LoadCategory { get; set; }
        public List<Row> Rows { get; set; } = new List<Row>();
        public Format Format { get; set; } = new Format();
        public override string ToString() => Name;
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
        public string LoadHeading { get; set; } = "Max Load (GPM)";
        public double SizeWidth { get; set; } = 1;
        public double LoadWidth { get; set; } = 2;
    }

    public class LoadCategory
    {
        public string Name { get; set; }
        public string DemandCurve { get; set; }
        public override string ToString() => Name;
    }

    public class DemandCurve
    {
        public string Name { get; set; }
        public List<CurvePoint> Points { get; set; } = new List<CurvePoint>();
        public override string ToString() => Name;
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

    /// <summary>
    /// A family type's loads, one per piping connector in connector order.
    /// </summary>
    public class TypeLoads
    {
        public string Name { get; set; }
        public List<Load> Connectors { get; set; } = new List<Load>();
        public override string ToString() => Name;
    }

    public class FamilyLoads
    {
        public List<TypeLoads> Types { get; set; }
    }
}
