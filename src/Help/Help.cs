/*
 * Help-menu commands. Four of them open a location through DMUtil.Browse and differ only in the
 * Url each one overrides. The license commands post a key to the license server and change the
 * registry only when the server replies "yes". Check-in reuses the activation path in
 * cmd_Z_05_Help_UL.Ask, sending the stored floating key and an empty value, so a confirmed
 * check-in blanks that registry entry. About reads the license registry entry to report whether a
 * key is activated.
 */
namespace ZallaNix;

public class cmd_Z_01_Help_Help : DMCommand
{
	public const string name = "Help";
	protected virtual string Url => Main.sDocBase;
	protected override Result Run(UIApplication uiApp, Document doc) { DMUtil.Browse(Url); return Result.Succeeded; }
}

public class cmd_Z_02_Help_RemoteSupport : cmd_Z_01_Help_Help
{
	/// <summary>
	/// new hides the base constant, so each subclass has its own display name while it inherits Run
	/// and changes only the target through Url.
	/// </summary>
	public new const string name = "Remote Support";
	protected override string Url => "https://www.dorlera.example/remote-support/";
}

public class cmd_Z_03_Help_EmailSupport : cmd_Z_01_Help_Help
{
	public new const string name = "Email Support";
	/// <summary>
	/// The version name and build go into the mail body, escaped so that the comma and spaces
	/// survive in the query string.
	/// </summary>
	protected override string Url => "mailto:support@dorlera.example?subject=AeroBIM%20Support&body=" + Uri.EscapeDataString($"{Version.Name}, {Version.Build}");
}

public class cmd_Z_04_Help_SendProject : cmd_Z_01_Help_Help
{
	public new const string name = "Send Project";
	protected override string Url => "https://www.dorlera.example/send-project/";
}

public class LicenseKey { public string Key { get; set; } }

public class cmd_Z_05_Help_UL : DMCommand
{
	public const string name = "Update License";

	protected override Result Run(UIApplication uiApp, Document doc)
	{
		var key = new LicenseKey();
		// Edit shows the empty key in a property grid. Cancel ends the command without contacting
		// the server.
		if (!DMUtil.Edit(key, name)) return Result.Cancelled;
		// The same trimmed key is both sent and stored, so spaces typed around it are not saved. A
		// blank or whitespace-only entry only shows a message.
		return string.IsNullOrWhiteSpace(key.Key) ? Done("No license key was entered.") : Ask("activate", key.Key.Trim(), "sLicenseKey", key.Key.Trim());
	}

	// Only the license server's "yes" counts; then the registry keeps the value.
	protected static Result Ask(string sWhat, string sKey, string sRegName, string sValue)
	{
		try
		{
			// The action text, with its spaces removed, becomes the endpoint path; for example,
			// "check in" posts to .../checkin. The key is the request body.
			string sAnswer = new WebClient().UploadString("https://license.dorlera.example/aerobim/" + sWhat.Replace(" ", ""), sKey).Trim();
			// Any reply other than "yes" after trimming, including an empty reply, leaves the
			// registry untouched and is shown to the user.
			if (sAnswer != "yes") return Done($"Could not {sWhat}: the license server answered {sAnswer}");
			DMUtil.RegPut(sRegName, sValue);
			return Done($"The license server agreed to {sWhat}.");
		}
		catch (WebException ex)
		{
			// Only WebException is caught here, and it still ends in Done, which returns
			// Succeeded. Other exceptions reach DMCommand.Execute.
			return Done($"Could not {sWhat}: the license server could not be reached ({ex.Message}).");
		}
	}
}

public class cmd_Z_06_Help_CheckInLicense : cmd_Z_05_Help_UL
{
	public new const string name = "Check In License";

	protected override Result Run(UIApplication uiApp, Document doc)
	{
		string sFloating = DMUtil.RegGetStr("sFloatingLicense");
		// RegGetStr turns a missing value into "", which here means nothing is checked out. A
		// confirmed check-in stores "", so the next run reports that none is checked out.
		return sFloating == "" ? Done("No floating license is checked out.") : Ask("check in", sFloating, "sFloatingLicense", "");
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
	/// <summary>
	/// The license state is judged only by whether sLicenseKey is non-empty. The key itself is not
	/// shown.
	/// </summary>
	protected override Result Run(UIApplication uiApp, Document doc) => Done($"{Version.Name}\n{Version.Build}\nRelease Date: {Main.releaseDate:yyyy-MM-dd}\nRevit Version: {uiApp.Application.VersionNumber}\nLicense: {(DMUtil.RegGetStr("sLicenseKey") == "" ? "not " : "")}activated");
}
