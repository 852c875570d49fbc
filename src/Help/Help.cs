using System.Net;

namespace ZallaNix;

public class cmd_Z_01_Help_Help : DMCommand
{
	public const string name = "Help";
	protected virtual string Url => Main.sDocBase;
	protected override Result Run(UIApplication uiApp, Document doc) { DMUtil.Browse(Url); return Result.Succeeded; }
}

public class cmd_Z_02_Help_RemoteSupport : cmd_Z_01_Help_Help
{
	public new const string name = "Remote Support";
	protected override string Url => "https://www.dorlera.example/remote-support/";
}

public class cmd_Z_03_Help_EmailSupport : cmd_Z_01_Help_Help
{
	public new const string name = "Email Support";
	protected override string Url => "mailto:support@dorlera.example?subject=AeroBIM%20Support&body=" + Uri.EscapeDataString($"{Version.Name}, {Version.Build}");
}

public class cmd_Z_04_Help_SendProject : cmd_Z_01_Help_Help
{
	public new const string name = "Send Project";
	protected override string Url => "https://www.dorlera.example/send-project/";
}

public class LicenseKey { public string Key { get; set; } }

// Only the license server's yes activates a key, which then stands in the registry.
public class cmd_Z_05_Help_UL : DMCommand
{
	public const string name = "Update License";

	protected override Result Run(UIApplication uiApp, Document doc)
	{
		var key = new LicenseKey();
		if (!DMUtil.Edit(key, name)) return Result.Cancelled;
		if (string.IsNullOrWhiteSpace(key.Key)) return Done("No license key was entered.");
		if (!License.Ask("activate", key.Key = key.Key.Trim(), out string sWhy)) return Done("The license could not be activated: " + sWhy);
		DMUtil.RegPut("sLicenseKey", key.Key);
		return Done("Your license is activated.");
	}
}

public class cmd_Z_06_Help_CheckInLicense : DMCommand
{
	public const string name = "Check In License";

	protected override Result Run(UIApplication uiApp, Document doc)
	{
		string sFloating = DMUtil.RegGetStr("sFloatingLicense");
		if (sFloating == "") return Done("No floating license is checked out.");
		if (!License.Ask("checkin", sFloating, out string sWhy)) return Done("The floating license could not be checked in: " + sWhy);
		DMUtil.RegPut("sFloatingLicense", "");
		return Done("The floating license is checked in.");
	}
}

public class cmd_Z_07_Help_CheckForUpdates : DMCommand
{
	public const string name = "Check for Updates";
	protected override Result Run(UIApplication uiApp, Document doc) { Version.Check(true, uiApp.Application); return Result.Succeeded; }
}

public class cmd_Z_09_Help_About : DMCommand
{
	public const string name = "About";
	protected override Result Run(UIApplication uiApp, Document doc) => Done($"{Version.Name}\n{Version.Build}\nRelease Date: {Main.releaseDate:yyyy-MM-dd}\nRevit Version: {uiApp.Application.VersionNumber}\nLicense: {(DMUtil.RegGetStr("sLicenseKey") == "" ? "not " : "")}activated");
}

public static class License
{
	// Only the answer "yes" counts; any other answer, or none, is why not.
	public static bool Ask(string sWhat, string sKey, out string sWhy)
	{
		try
		{
			sWhy = new WebClient().UploadString("https://license.dorlera.example/aerobim/" + sWhat, sKey).Trim();
			return sWhy == "yes";
		}
		catch (WebException ex)
		{
			sWhy = $"the license server could not be reached ({ex.Message}).";
			return false;
		}
	}
}
