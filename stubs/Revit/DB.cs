// Stand-in for Revit's API (RevitAPI.dll), which these machines don't have: only the members that AeroBIM calls,
// with plain behaviour. A model is a Document written as JSON; Transaction.Commit raises DocumentChanged.
using Autodesk.Revit.DB.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }
    public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode m) { } }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application { public string VersionNumber = "2025"; }

    public class ControlledApplication : Application
    {
        public EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public EventHandler<DocumentOpenedEventArgs> DocumentOpened;
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIPostEventArgs : EventArgs
    {
        public enum EventStatus { Succeeded, Failed, Cancelled }
        public EventStatus Status = EventStatus.Succeeded;
    }

    public class DocumentOpenedEventArgs : RevitAPIPostEventArgs { public Document Document; }

    public class DocumentChangedEventArgs : EventArgs
    {
        Document d;
        List<ElementId>[] s;
        internal DocumentChangedEventArgs(Document d, params HashSet<long>[] s) { this.d = d; this.s = s.Select(x => x.Select(i => new ElementId(i)).ToList()).ToArray(); }
        public Document GetDocument() => d;
        public ICollection<ElementId> GetAddedElementIds() => s[0];
        public ICollection<ElementId> GetModifiedElementIds() => s[1];
        public ICollection<ElementId> GetDeletedElementIds() => s[2];
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema
    {
        static Dictionary<Guid, Schema> all = new Dictionary<Guid, Schema>();
        public Guid GUID;
        internal Schema(Guid g) { all[GUID = g] = this; }
        public static Schema Lookup(Guid g) => all.TryGetValue(g, out var s) ? s : null;
    }

    public class SchemaBuilder
    {
        Guid g;
        public SchemaBuilder(Guid g) { this.g = g; }
        public void SetSchemaName(string n) { }
        public void AddSimpleField(string n, Type t) { }
        public Schema Finish() => new Schema(g);
    }

    public class Entity
    {
        public Schema Schema;
        internal Dictionary<string, string> F;
        public Entity(Schema s) : this(s, new Dictionary<string, string>()) { }
        internal Entity(Schema s, Dictionary<string, string> f) { Schema = s; F = f; }
        public bool IsValid() => F != null;
        public T Get<T>(string n) => (T)(object)F[n];
        public void Set<T>(string n, T v) => F[n] = (string)(object)v;
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExtensibleStorage;
    using Autodesk.Revit.UI;

    public class ElementId
    {
        public static ElementId InvalidElementId = new ElementId(-1);
        public long Value;
        public ElementId(long v) { Value = v; }
        public override bool Equals(object o) => o is ElementId e && e.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public class XYZ
    {
        public double X, Y, Z;
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public enum BuiltInParameter { RBS_PIPE_DIAMETER_PARAM, RBS_PIPING_SYSTEM_TYPE_PARAM }
    public enum ElementTypeGroup { TextNoteType }
    public class ElementSet { }
    public class CategorySet { }

    public class Parameter
    {
        Element e;
        string k;
        internal Parameter(Element e, string k) { this.e = e; this.k = k; }
        public double AsDouble() => Convert.ToDouble(e.P[k]);
        public string AsString() => e.P[k] as string;
        public string AsValueString() => Convert.ToString(e.P[k]);
        public bool Set(double v) => e.Put(k, v);
        public bool Set(string v) => e.Put(k, v);
    }

    // Parameters by BuiltInParameter name or shared parameter GUID; C: per connector, the element it joins.
    public class Element
    {
        public long I;
        public string Name;
        public Dictionary<string, object> P = new Dictionary<string, object>();
        public Dictionary<Guid, Dictionary<string, string>> E = new Dictionary<Guid, Dictionary<string, string>>();
        public long[] C = new long[0];
        [JsonIgnore] public Document Document;
        [JsonIgnore] public ElementId Id => new ElementId(I);
        public Parameter get_Parameter(BuiltInParameter p) => Param(p.ToString());
        public Parameter get_Parameter(Guid g) => Param(g.ToString());
        Parameter Param(string k) => P.ContainsKey(k) ? new Parameter(this, k) : null;
        internal bool Put(string k, object v) { P[k] = v; Document.M.Add(I); return true; }
        public Entity GetEntity(Schema s) => new Entity(s, E.TryGetValue(s.GUID, out var f) ? f : null);
        public void SetEntity(Entity x) { E[x.Schema.GUID] = x.F; Document.M.Add(I); }
    }

    public class ProjectInfo : Element { }
    public class View : Element { }
    public class ConnectorElement : Element { }
    public class Family : Element { public Document D; }
    public class FamilySymbol : Element { public Family Family; }
    public class MEPModel { public ConnectorManager ConnectorManager; }
    public class MEPCurve : Element { public ConnectorManager ConnectorManager => new ConnectorManager(this); }

    public class FamilyInstance : Element
    {
        public long F;
        public string T;
        public FamilySymbol Symbol => new FamilySymbol { Name = T, Family = (Family)Document.GetElement(new ElementId(F)) };
        public MEPModel MEPModel => new MEPModel { ConnectorManager = new ConnectorManager(this) };
    }

    public class TextNote : Element
    {
        public string Text;
        public XYZ Coord;
        public double Width;
        public long V;
        public ElementId OwnerViewId => new ElementId(V);
        public static TextNote Create(Document d, ElementId view, XYZ p, double width, string text, ElementId type) => (TextNote)d.Add(new TextNote { Text = text, Coord = p, Width = width, V = view.Value });
    }

    public class ConnectorManager
    {
        public List<Connector> Connectors;
        public ConnectorManager(Element e) { Connectors = e.C.Select((_, i) => new Connector { Owner = e, Id = i }).ToList(); }
    }

    public class Connector
    {
        public Element Owner;
        public int Id;
        public List<Connector> AllRefs
        {
            get
            {
                var o = Owner.Document.GetElement(new ElementId(Owner.C[Id]));
                return o == null ? new List<Connector>() : new ConnectorManager(o).Connectors.Where(c => o.C[c.Id] == Owner.I).ToList();
            }
        }
    }

    public class FamilyType { public string Name; }
    public class FamilyManager { public List<FamilyType> Types; }
    public interface IFamilyLoadOptions { bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues); }

    public class Transaction : IDisposable
    {
        Document d;
        public Transaction(Document d, string name) { this.d = d; }
        public void Start() { }
        public void Commit() => d.Changed();
        public void Dispose() { }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> e;
        public FilteredElementCollector(Document d) { e = d.Elements.ToList(); }
        public FilteredElementCollector OfClass(Type t) { e = e.Where(t.IsInstanceOfType); return this; }
        public IEnumerator<Element> GetEnumerator() => e.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // FT: a family document's type names.
    public class Document
    {
        static JsonSerializerSettings S = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, SerializationBinder = new Binder() };
        public string PathName;
        public bool IsFamilyDocument;
        public List<string> FT;
        public List<Element> Elements = new List<Element>();
        internal HashSet<long> A = new HashSet<long>(), M = new HashSet<long>(), D = new HashSet<long>();
        public ProjectInfo ProjectInformation => Elements.OfType<ProjectInfo>().FirstOrDefault();
        public View ActiveView => Elements.OfType<View>().FirstOrDefault();
        public Family OwnerFamily => Elements.OfType<Family>().FirstOrDefault();
        public FamilyManager FamilyManager => new FamilyManager { Types = FT.Select(n => new FamilyType { Name = n }).ToList() };
        public Element GetElement(ElementId id) => Elements.FirstOrDefault(e => e.I == id.Value);
        public ElementId GetDefaultElementTypeId(ElementTypeGroup g) => ElementId.InvalidElementId;
        public ICollection<ElementId> Delete(ElementId id) { Elements.RemoveAll(e => e.I == id.Value); D.Add(id.Value); return new[] { id }; }

        internal Element Add(Element e)
        {
            e.I = Elements.Select(x => x.I).DefaultIfEmpty().Max() + 1;
            e.Document = this;
            Elements.Add(e);
            A.Add(e.I);
            return e;
        }

        public Document EditFamily(Family f)
        {
            var d = Read(JsonConvert.SerializeObject(f.D, S));
            d.OwnerFamily.E = new Dictionary<Guid, Dictionary<string, string>>(f.E);
            return d;
        }

        public Family LoadFamily(Document project, IFamilyLoadOptions o)
        {
            var f = project.Elements.OfType<Family>().First(x => x.Name == OwnerFamily.Name);
            if (o.OnFamilyFound(true, out bool overwrite) && overwrite)
            {
                f.D = this;
                f.E = OwnerFamily.E;
                project.M.Add(f.I);
                project.Changed();
            }
            return f;
        }

        public bool Close(bool save) => true;

        internal void Changed()
        {
            M.ExceptWith(A.Concat(D));
            var e = new DocumentChangedEventArgs(this, A, M, D);
            A.Clear(); M.Clear(); D.Clear();
            Host.UI.ControlledApplication.DocumentChanged?.Invoke(Host.App.Application, e);
        }

        internal Element Copy(Element e) => JsonConvert.DeserializeObject<Element>(JsonConvert.SerializeObject(e, typeof(Element), S), S);
        public string Write() => JsonConvert.SerializeObject(this, S);

        public static Document Read(string json)
        {
            var d = JsonConvert.DeserializeObject<Document>(json, S);
            d.Elements.ForEach(e => e.Document = d);
            return d;
        }

        // Writes a model's element types by their short names.
        class Binder : DefaultSerializationBinder
        {
            public override Type BindToType(string a, string n) => typeof(Element).Assembly.GetTypes().First(t => t.Name == n);
            public override void BindToName(Type t, out string a, out string n) { a = null; n = t.Name; }
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve { }
}
