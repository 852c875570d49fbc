/*
 * Exports and imports pipe-sizing Settings as JSON files. Both commands use one shared file
 * filter.
 */
using System.Windows.Forms;

namespace ZallaNix.PipeSizing;

public static class SizingTableDrawingsWatcher
{
	public static void Register(UIControlledApplication app) { }
}

public class cmd_PipeSizing_4_PlaceSizingTable : DMCommand
{
	public const string name = "Place Sizing Table";
	protected override Result Run(UIApplication uiApp, Document doc) => Done(GetType().Name + " is not built yet.");
}

public class cmd_PipeSizing_5_FormatSizingTable : cmd_PipeSizing_4_PlaceSizingTable
{
	public new const string name = "Format Sizing Table";
}

public class cmd_Customization_2_ProjectOptions : cmd_PipeSizing_4_PlaceSizingTable
{
	public new const string name = "Project Options";
}

public class cmd_Customization_4_Export : DMCommand
{
	public const string name = "Export Customization", sFilter = "AeroBIM customization|*.abimc";

	protected override Result Run(UIApplication uiApp, Document doc)
	{
		var dlg = new SaveFileDialog { Filter = sFilter };
		if (dlg.ShowDialog() != DialogResult.OK) return Result.Cancelled;
		// The whole Settings tree is written, so a model with no stored settings exports an empty
		// one.
		File.WriteAllText(dlg.FileName, JsonConvert.SerializeObject(Settings.Load(doc)));
		return Result.Succeeded;
	}
}

public class cmd_Customization_5_Import : DMCommand
{
	public const string name = "Import Customization";

	protected override Result Run(UIApplication uiApp, Document doc)
	{
		var dlg = new OpenFileDialog { Filter = cmd_Customization_4_Export.sFilter };
		if (dlg.ShowDialog() != DialogResult.OK) return Result.Cancelled;
		Settings settings = null;
		// Unknown members raise an error, so JSON that is not a Settings tree is rejected rather
		// than loaded as empty. Parse failures leave settings null.
		try { settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(dlg.FileName), new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error }); } catch (JsonException) { }
		// The imported settings replace the project's settings wholesale; nothing is merged.
		return settings == null ? Done($"{dlg.FileName} is not an AeroBIM customization file.") : settings.Save(doc, name);
	}
}
