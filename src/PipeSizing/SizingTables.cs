using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace ZallaNix.PipeSizing;

public class NoteMark
{
	public string Table { get; set; }
	[System.ComponentModel.Browsable(false)] public string Copy { get; set; }
}

// Each open document's placed tables by their notes: notes deleted by hand leave their copy, marked notes added in one
// change make copies of their own.
public static class SizingTableDrawingsWatcher
{
	static Dictionary<Document, List<HashSet<ElementId>>> copies = new();

	public static void Register(UIControlledApplication app)
	{
		app.ControlledApplication.DocumentOpened += (s, e) => Read(e.Document);
		app.ControlledApplication.DocumentChanged += (s, e) =>
		{
			if (!copies.TryGetValue(e.GetDocument(), out var c)) return;
			c.ForEach(k => k.ExceptWith(e.GetDeletedElementIds()));
			c.RemoveAll(k => k.Count == 0);
			c.AddRange(Group(e.GetAddedElementIds().Select(e.GetDocument().GetElement)));
		};
	}

	public static List<HashSet<ElementId>> Copies(Document doc) => copies.TryGetValue(doc, out var c) ? c : Read(doc);
	static List<HashSet<ElementId>> Read(Document doc) => copies[doc] = Group(new FilteredElementCollector(doc).OfClass(typeof(TextNote))).ToList();
	static IEnumerable<HashSet<ElementId>> Group(IEnumerable<Element> notes) => notes.OfType<TextNote>().Where(n => DMUtil.Get<NoteMark>(n) != null).GroupBy(n => DMUtil.Get<NoteMark>(n).Copy).Select(g => g.Select(n => n.Id).ToHashSet());
}

public class cmd_PipeSizing_4_PlaceSizingTable : DMCommand
{
	public const string name = "Place Sizing Table";

	protected override Result Run(UIApplication uiApp, Document doc)
	{
		var settings = Settings.Load(doc);
		var tables = settings.SystemTypes.SelectMany(s => s.SizingTables).ToList();
		var choice = new NoteMark { Table = tables.FirstOrDefault()?.Name };
		if (!DMUtil.Edit(choice, name)) return Result.Cancelled;
		var table = tables.Find(t => t.Name == choice.Table);
		if (table == null) return Done($"There is no sizing table named \"{choice.Table}\".");
		var topLeft = uiApp.ActiveUIDocument.Selection.PickPoint("Pick the table's top-left corner.");
		return DMUtil.Transact(doc, name, () => Draw(doc, doc.ActiveView.Id, table, settings.Options.RowHeight, topLeft));
	}

	// The title, then the headings and the table's rows, rowHeight apart.
	public static void Draw(Document doc, ElementId viewId, SizingTable table, double rowHeight, XYZ topLeft)
	{
		var f = table.Format;
		var mark = new NoteMark { Table = table.Name, Copy = $"{Guid.NewGuid()}" };
		double y = topLeft.Y;
		void Note(double dx, double width, string text) => DMUtil.Put(TextNote.Create(doc, viewId, new(topLeft.X + dx, y, 0), width, text, doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)), mark);
		Note(0, f.SizeWidth + f.LoadWidth, f.Title ?? table.Name);
		foreach (var row in table.Rows.Select(r => ($"{r.Size}\"", $"{r.MaxLoad}")).Prepend((f.SizeHeading, f.LoadHeading)))
		{
			y -= rowHeight;
			Note(0, f.SizeWidth, row.Item1);
			Note(f.SizeWidth, f.LoadWidth, row.Item2);
		}
	}
}

// Redraws every placed copy of the selected note's table at its top-left, in its view.
public class cmd_PipeSizing_5_FormatSizingTable : DMCommand
{
	public const string name = "Format Sizing Table";

	protected override Result Run(UIApplication uiApp, Document doc)
	{
		var mark = Selected(uiApp).Select(DMUtil.Get<NoteMark>).FirstOrDefault(m => m != null);
		if (mark == null) return Done("Select a note of a placed sizing table.");
		var settings = Settings.Load(doc);
		var table = settings.SystemTypes.SelectMany(s => s.SizingTables).First(t => t.Name == mark.Table);
		if (!DMUtil.Edit(table.Format, name)) return Result.Cancelled;
		var placed = SizingTableDrawingsWatcher.Copies(doc).Select(c => c.Select(doc.GetElement).Cast<TextNote>().ToList()).Where(c => DMUtil.Get<NoteMark>(c[0]).Table == table.Name).ToList();
		return DMUtil.Transact(doc, name, () =>
		{
			DMUtil.Put(doc.ProjectInformation, settings);
			foreach (var notes in placed)
			{
				notes.ForEach(n => doc.Delete(n.Id));
				cmd_PipeSizing_4_PlaceSizingTable.Draw(doc, notes[0].OwnerViewId, table, settings.Options.RowHeight, new(notes.Min(n => n.Coord.X), notes.Max(n => n.Coord.Y), 0));
			}
		});
	}
}

public class cmd_Customization_4_Export : DMCommand
{
	public const string name = "Export Customization";

	protected override Result Run(UIApplication uiApp, Document doc)
	{
		var dialog = new SaveFileDialog { Filter = "AeroBIM customization|*.abimc" };
		if (dialog.ShowDialog() != DialogResult.OK) return Result.Cancelled;
		File.WriteAllText(dialog.FileName, JsonConvert.SerializeObject(Settings.Load(doc)));
		return Done("Exported " + dialog.FileName);
	}
}

public class cmd_Customization_5_Import : DMCommand
{
	public const string name = "Import Customization";

	protected override Result Run(UIApplication uiApp, Document doc)
	{
		var dialog = new OpenFileDialog { Filter = "AeroBIM customization|*.abimc" };
		if (dialog.ShowDialog() != DialogResult.OK) return Result.Cancelled;
		try
		{
			var json = JObject.Parse(File.ReadAllText(dialog.FileName));
			if (json["SystemTypes"] is JArray) return json.ToObject<Settings>().Save(doc, name);
		}
		catch (JsonException)
		{
		}
		return Done(dialog.FileName + " is not an AeroBIM customization file.");
	}
}
