using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;
using ZallaNix.Utilities;

namespace ZallaNix.PipeSizing
{
    /// <summary>
    /// Keeps each open document's fixture loads, and drops those that a change touches (all of a document's
    /// when a family changes).
    /// </summary>
    public static class ConnectorLoadsTracker
    {
        private static Dictionary<Document, Dictionary<long, List<Load>>> loads = new Dictionary<Document, Dictionary<long, List<Load>>>();

        public static void Register(UIControlledApplication app) => app.ControlledApplication.DocumentChanged += OnDocumentChanged;

        // A fixture's own loads, else its family's for its type name; null for a fitting.
        public static List<Load> Read(FamilyInstance fi)
        {
            var family = fi.Symbol.Family;
            return DMUtil.Get<List<Load>>(fi) ?? (family == null ? null : DMUtil.Get<List<TypeLoads>>(family)?.FirstOrDefault(t => t.Name == fi.Symbol.Name)?.Connectors);
        }

        public static List<Load> Get(FamilyInstance fi)
        {
            if (!loads.TryGetValue(fi.Document, out var known))
            {
                loads[fi.Document] = known = new Dictionary<long, List<Load>>();
            }
            if (!known.TryGetValue(fi.Id.Value, out var l))
            {
                known[fi.Id.Value] = l = Read(fi);
            }
            return l;
        }

        private static void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            if (!loads.TryGetValue(e.GetDocument(), out var known))
            {
                return;
            }
            foreach (var id in e.GetModifiedElementIds().Concat(e.GetDeletedElementIds()))
            {
                if (e.GetDocument().GetElement(id) is Family)
                {
                    known.Clear();
                    return;
                }
                known.Remove(id.Value);
            }
        }
    }

    public class PipeResult
    {
        public long Id;
        public double FixtureUnits, Flow, Demand, Size;
    }

    public static class Sizing
    {
        /// <summary>
        /// Sizes the run that starts at the first pipe, in a transaction. Pipes whose system type has no
        /// sizing table are left as they are and added to unsized.
        /// </summary>
        public static List<PipeResult> Calculate(Document doc, Pipe first, List<long> unsized)
        {
            var pipeLoads = new Dictionary<Pipe, Load>();
            Walk(first, null, new HashSet<long>(), pipeLoads);
            var settings = Settings.Load(doc);
            var results = new List<PipeResult>();
            using (var t = new Transaction(doc, cmd_PipeSizing_1_Calculate.name))
            {
                t.Start();
                foreach (var pl in pipeLoads)
                {
                    var r = Size(pl.Key, pl.Value, settings);
                    if (r == null) unsized.Add(pl.Key.Id.Value); else results.Add(r);
                }
                t.Commit();
            }
            return results;
        }

        // The fixture loads beyond e, entered through from; a fixture ends a branch, a fitting passes on.
        private static Load Walk(Element e, Connector from, HashSet<long> seen, Dictionary<Pipe, Load> pipeLoads)
        {
            var sum = new Load();
            if (!seen.Add(e.Id.Value))
            {
                return sum;
            }
            var fi = e as FamilyInstance;
            if (fi != null && ConnectorLoadsTracker.Get(fi)?.Count > 0)
            {
                return ConnectorLoadsTracker.Get(fi)[from.Id];
            }
            foreach (Connector c in (fi == null ? ((MEPCurve)e).ConnectorManager : fi.MEPModel.ConnectorManager).Connectors)
            {
                if (c.Id == from?.Id) continue;
                foreach (Connector r in c.AllRefs)
                {
                    var l = Walk(r.Owner, r, seen, pipeLoads);
                    sum.FixtureUnits += l.FixtureUnits;
                    sum.Flow += l.Flow;
                }
            }
            if (e is Pipe p) pipeLoads[p] = sum;
            return sum;
        }

        // Straight lines between the curve's points; the end points' flow beyond them.
        public static double Demand(DemandCurve curve, double fixtureUnits)
        {
            var pts = curve.Points.OrderBy(p => p.Load).ToList();
            if (fixtureUnits <= pts[0].Load) return pts[0].Flow;
            for (int i = 1; i < pts.Count; i++)
            {
                if (fixtureUnits <= pts[i].Load)
                {
                    return pts[i - 1].Flow + (fixtureUnits - pts[i - 1].Load) * (pts[i].Flow - pts[i - 1].Flow) / (pts[i].Load - pts[i - 1].Load);
                }
            }
            return pts.Last().Flow;
        }

        private static PipeResult Size(Pipe p, Load load, Settings settings)
        {
            var st = settings.SystemTypes.FirstOrDefault(x => x.Name == p.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsValueString());
            var data = DMUtil.Get<PipeData>(p) ?? new PipeData();
            var table = st?.SizingTables.FirstOrDefault(x => x.Name == data.SizingTable) ?? st?.SizingTables.FirstOrDefault();
            if (table == null || table.Rows.Count == 0)
            {
                return null;
            }
            var curve = st.DemandCurves.FirstOrDefault(c => c.Name == st.LoadCategories.FirstOrDefault(x => x.Name == table.LoadCategory)?.DemandCurve);
            double demand = (curve?.Points.Count > 0 ? Demand(curve, load.FixtureUnits) : load.FixtureUnits) + load.Flow;
            var row = table.Rows.FirstOrDefault(x => x.MaxLoad >= demand) ?? table.Rows.Last();
            var diameter = p.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            if (!data.SizeLock)
            {
                diameter.Set(row.Size / 12);
            }
            double size = diameter.AsDouble() * 12;
            p.get_Parameter(DMP.ABIM_Flow).Set(demand);
            p.get_Parameter(DMP.ABIM_FlowStep1Label).Set($"{load.FixtureUnits:0.##} FU" + (load.Flow > 0 ? $" + {load.Flow:0.##} GPM" : ""));
            p.get_Parameter(DMP.ABIM_FlowStep2Label).Set($"{demand:0.##} GPM");
            p.get_Parameter(DMP.ABIM_FlowLabel).Set($"{size:0.##}\" {demand:0.##} GPM");
            return new PipeResult { Id = p.Id.Value, FixtureUnits = load.FixtureUnits, Flow = load.Flow, Demand = demand, Size = size };
        }
    }
}
