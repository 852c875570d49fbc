// Stand-in for the smaller namespaces of Revit's API.
using Autodesk.Revit.DB.Events;

namespace System.Runtime.CompilerServices
{
	class IsExternalInit { }
}

namespace Autodesk.Revit.Attributes
{
	public enum TransactionMode { Manual }
	public class TransactionAttribute(TransactionMode m) : Attribute { }
}

namespace Autodesk.Revit.ApplicationServices
{
	/// <summary>
	/// VersionNumber is a fixed value here, whereas Revit reports the version that is actually
	/// running.
	/// </summary>
	public class Application { public string VersionNumber = "2025"; }
	public class ControlledApplication : Application { public EventHandler<DocumentChangedEventArgs> DocumentChanged; }
}

namespace Autodesk.Revit.DB.Events
{
	public enum RevitAPIEventStatus { Succeeded }
	public class RevitAPIPostEventArgs : EventArgs { public RevitAPIEventStatus Status; }

	public class DocumentChangedEventArgs : EventArgs
	{
		internal Document D;
		internal List<ElementId>[] S;
		public Document GetDocument() => D;
		public ICollection<ElementId> GetModifiedElementIds() => S[0];
		public ICollection<ElementId> GetDeletedElementIds() => S[1];
	}
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
	public class Schema(Guid g)
	{
		internal static Dictionary<Guid, Schema> all = new();
		public Guid GUID = g;
		public static Schema Lookup(Guid g) => all.TryGetValue(g, out var s) ? s : null;
	}

	public class SchemaBuilder(Guid g)
	{
		public void SetSchemaName(string n) { }
		public void AddSimpleField(string n, Type t) { }
		public Schema Finish() => Schema.all[g] = new(g);
	}

	public class Entity(Schema s, Dictionary<string, string> f)
	{
		public Schema Schema = s;
		internal Dictionary<string, string> F = f;
		public Entity(Schema s) : this(s, new()) { }
		public bool IsValid() => F != null;
		/// <summary>
		/// Values are kept as text, so only Get&lt;string&gt; works here; Revit returns each field
		/// as its declared type.
		/// </summary>
		public T Get<T>(string n) => (T)(object)F[n];
		public void Set<T>(string n, T v) => F[n] = $"{v}";
	}
}

namespace Autodesk.Revit.DB.Plumbing
{
	public class Pipe : MEPCurve { }
}

namespace Autodesk.Revit.UI.Events
{
	public class ThemeChangedEventArgs : EventArgs { }
	public class ViewActivatedEventArgs : RevitAPIPostEventArgs { }
}

namespace Autodesk.Revit.UI.Selection
{
	public class Selection
	{
		ICollection<ElementId> ids = new List<ElementId>();
		public ICollection<ElementId> GetElementIds() => ids;
		public void SetElementIds(ICollection<ElementId> i) => ids = i;
	}
}
