namespace ZallaNix.PipeSizing;

// Sizing tables and customization are not built yet, for want of room under the size ceiling.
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

public class cmd_Customization_4_Export : cmd_PipeSizing_4_PlaceSizingTable
{
	public new const string name = "Export Customization";
}

public class cmd_Customization_5_Import : cmd_PipeSizing_4_PlaceSizingTable
{
	public new const string name = "Import Customization";
}
