// Stand-in for Revit's API (RevitAPI.dll): the members AeroBIM calls; a model is a Document as JSON.
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json.Serialization;

namespace Autodesk.Revit.DB;

public enum BuiltInParameter { RBS_PIPE_DIAMETER_PARAM, RBS_PIPING_SYSTEM_TYPE_PARAM }
public class ElementSet { }
public class CategorySet { }
public record ElementId(long Value);
public class ProjectInfo : Element { }
public class ConnectorElement : Element { }
public class Family : Element { public Document D; }
public class FamilySymbol : Element { public Family Family; }
public class MEPModel { public ConnectorManager ConnectorManager; }
public class MEPCurve : Element { [JsonIgnore] public ConnectorManager ConnectorManager => new(this); }
public class FamilyType { public string Name; }
public class FamilyManager { public List<FamilyType> Types; }
public interface IFamilyLoadOptions { bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues); }

public class Parameter(Element e, string k)
{
	public double AsDouble() => Convert.ToDouble(e.P[k]);
	public string AsValueString() => $"{e.P[k]}";
	public void Set(object v) { e.P[k] = v; e.Changed(); }
}

public class Element
{
	public long I;
	public string Name;
	public Dictionary<string, object> P = new();
	public Dictionary<Guid, Dictionary<string, string>> E = new();
	public long[] C = { };
	[JsonIgnore] public Document Document;
	[JsonIgnore] public ElementId Id => new(I);
	public Parameter get_Parameter(BuiltInParameter p) => P.ContainsKey($"{p}") ? new(this, $"{p}") : null;
	public Parameter get_Parameter(Guid g) => P.ContainsKey($"{g}") ? new(this, $"{g}") : null;
	public Entity GetEntity(Schema s) => new(s, E.TryGetValue(s.GUID, out var f) ? f : null);
	public void SetEntity(Entity x) { E[x.Schema.GUID] = x.F; Changed(); }
	internal void Changed() => Document.Changes[0].Add(Id);
}

public class FamilyInstance : Element
{
	public long F;
	public string T;
	[JsonIgnore] public FamilySymbol Symbol => new() { Name = T, Family = Document.GetElement(new(F)) as Family };
	[JsonIgnore] public MEPModel MEPModel => new() { ConnectorManager = new(this) };
}

public class ConnectorManager(Element e) { public List<Connector> Connectors = e.C.Select((_, i) => new Connector { Owner = e, Id = i }).ToList(); }

public class Connector
{
	public Element Owner;
	public int Id;
	public List<Connector> AllRefs => Owner.Document.GetElement(new(Owner.C[Id])) is Element o ? new ConnectorManager(o).Connectors.FindAll(c => o.C[c.Id] == Owner.I) : new();
}

public class Transaction(Document d, string name) : IDisposable
{
	/// <summary>
	/// Start does nothing in this stub, unlike Revit, which opens the transaction and rejects model
	/// changes made outside one.
	/// </summary>
	public void Start() { }
	public void Commit() => d.Commit();
	/// <summary>
	/// Dispose keeps uncommitted changes in this stub, unlike Revit, which rolls back a transaction
	/// left uncommitted.
	/// </summary>
	public void Dispose() { }
}

public class FilteredElementCollector(Document d) : List<Element>(d.Elements)
{
	public FilteredElementCollector OfClass(Type t) { RemoveAll(e => !t.IsInstanceOfType(e)); return this; }
}

public class Document
{
	static JsonSerializerSettings S = new() { TypeNameHandling = TypeNameHandling.Auto, SerializationBinder = new ShortNames() };
	public string PathName;
	public bool IsFamilyDocument;
	public List<string> FT;
	public Dictionary<string, object> SP = new();
	public List<Element> Elements = new();
	internal HashSet<ElementId>[] Changes = { new(), new() };
	[JsonIgnore] public ProjectInfo ProjectInformation => Elements.OfType<ProjectInfo>().First();
	[JsonIgnore] public Family OwnerFamily => Elements.OfType<Family>().First();
	[JsonIgnore] public FamilyManager FamilyManager => new() { Types = FT.Select(n => new FamilyType { Name = n }).ToList() };
	public Element GetElement(ElementId id) => Elements.Find(e => e.Id == id);
	public void Delete(ElementId id) { Elements.RemoveAll(e => e.Id == id); Changes[1].Add(id); }
	/// <summary>
	/// Close ignores save and returns true in this stub, unlike Revit, which closes the document.
	/// </summary>
	public bool Close(bool save) => true;
	public string Write() => JsonConvert.SerializeObject(this, S);

	// SP: the shared parameters bound to pipes, with their values where a pipe holds none.
	public static Document Read(string json)
	{
		var d = JsonConvert.DeserializeObject<Document>(json, S);
		foreach (var e in d.Elements)
		{
			e.Document = d;
			foreach (var b in e is MEPCurve ? d.SP : new()) if (!e.P.ContainsKey(b.Key)) e.P[b.Key] = b.Value;
		}
		return d;
	}

	public Document EditFamily(Family f)
	{
		var d = Read(JsonConvert.SerializeObject(f.D, S));
		d.OwnerFamily.E = new(f.E);
		return d;
	}

	public void LoadFamily(Document project, IFamilyLoadOptions o)
	{
		var f = project.Elements.OfType<Family>().First(x => x.Name == OwnerFamily.Name);
		if (!o.OnFamilyFound(true, out bool overwrite) || !overwrite) return;
		(f.D, f.E) = (this, OwnerFamily.E);
		f.Changed();
		project.Commit();
	}

	internal void Commit()
	{
		Changes[0].ExceptWith(Changes[1]);
		var e = new DocumentChangedEventArgs { D = this, S = Changes.Select(c => c.ToList()).ToArray() };
		Array.ForEach(Changes, c => c.Clear());
		Host.UI.ControlledApplication.DocumentChanged?.Invoke(Host.App.Application, e);
	}

	class ShortNames : DefaultSerializationBinder
	{
		public override Type BindToType(string a, string n) => typeof(Element).Assembly.GetTypes().First(t => t.Name == n);
		public override void BindToName(Type t, out string a, out string n) => (a, n) = (null, t.Name);
	}
}
