/*
 * Empty command classes that Revit can register, each forwarding to the class of the same name in
 * a separately loaded assembly. Execute loads that assembly from the folder above this one. It
 * takes the first type whose simple name equals the calling subclass's name, creates it, and
 * passes the command data, message and element set through unchanged, so the Result and message
 * come from the forwarded command. A new command needs an empty subclass here whose name exactly
 * matches its real class.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Reflection;

namespace DMLoader;

[Transaction(TransactionMode.Manual)]
public abstract class DMLoaderCommand : IExternalCommand
{
	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		var addin = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "..", "AeroBIM.dll"));
		return ((IExternalCommand)Activator.CreateInstance(addin.GetTypes().First(t => t.Name == GetType().Name))).Execute(commandData, ref message, elements);
	}
}

public class AlwaysAvailable : IExternalCommandAvailability
{
	/// <summary>
	/// Returns true for any application state or category set, so commands that use it are always
	/// enabled.
	/// </summary>
	public bool IsCommandAvailable(UIApplication a, CategorySet c) => true;
}

public class cmd_Family_1_FamilyEdit : DMLoaderCommand { }
public class cmd_PipeSizing_1_Calculate : DMLoaderCommand { }
public class cmd_PipeSizing_2_ElementEdit : DMLoaderCommand { }
public class cmd_PipeSizing_3_FamilyEdit : DMLoaderCommand { }
public class cmd_PipeSizing_4_PlaceSizingTable : DMLoaderCommand { }
public class cmd_PipeSizing_5_FormatSizingTable : DMLoaderCommand { }
public class cmd_PipeSizing_6_Settings : DMLoaderCommand { }
public class cmd_Customization_2_ProjectOptions : DMLoaderCommand { }
public class cmd_Customization_4_Export : DMLoaderCommand { }
public class cmd_Customization_5_Import : DMLoaderCommand { }
public class cmd_AI_ConfigureAgent : DMLoaderCommand { }
public class cmd_Z_01_Help_Help : DMLoaderCommand { }
public class cmd_Z_02_Help_RemoteSupport : DMLoaderCommand { }
public class cmd_Z_03_Help_EmailSupport : DMLoaderCommand { }
public class cmd_Z_04_Help_SendProject : DMLoaderCommand { }
public class cmd_Z_05_Help_UL : DMLoaderCommand { }
public class cmd_Z_06_Help_CheckInLicense : DMLoaderCommand { }
public class cmd_Z_07_Help_CheckForUpdates : DMLoaderCommand { }
public class cmd_Z_09_Help_About : DMLoaderCommand { }
