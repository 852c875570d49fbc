/*
 * Registers the local MCP endpoint with one of three AI agents that the user picks in a task
 * dialog. Two of the choices merge a server entry under mcpServers in that agent's JSON config
 * through AddToJson. The third appends a TOML table unless the file already contains its header,
 * so repeated runs do not duplicate the table. Closing the dialog without a choice cancels without
 * touching any file.
 */
using Newtonsoft.Json.Linq;
using ZallaNix.MCP;

namespace ZallaNix;

public class cmd_AI_ConfigureAgent : DMCommand
{
	public const string name = "Configure AI Agent";

	protected override Result Run(UIApplication uiApp, Document doc)
	{
		var td = new TaskDialog("AeroBIM") { MainInstruction = "Which AI agent should work with AeroBIM?" };
		td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Claude Desktop");
		td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Claude Code");
		td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Codex");
		var tdr = td.Show();
		// sFile starts as the third agent's path; the first two branches replace it with the file
		// that AddToJson wrote.
		string sHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/", sFile = sHome + ".codex/config.toml";
		// This agent gets an npx command that bridges to the HTTP URL. The next agent gets the URL
		// directly.
		if (tdr == TaskDialogResult.CommandLink1) sFile = AddToJson(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Claude/claude_desktop_config.json", new() { ["command"] = "npx", ["args"] = new JArray("-y", "mcp-remote", McpServerHost.Url) });
		else if (tdr == TaskDialogResult.CommandLink2) sFile = AddToJson(sHome + ".claude.json", new() { ["type"] = "http", ["url"] = McpServerHost.Url });
		else if (tdr != TaskDialogResult.CommandLink3) return Result.Cancelled;
		else if (!File.Exists(sFile) || !File.ReadAllText(sFile).Contains("[mcp_servers.aerobim]"))
		{
			Directory.CreateDirectory(Path.GetDirectoryName(sFile));
			File.AppendAllText(sFile, $"\n[mcp_servers.aerobim]\nurl = \"{McpServerHost.Url}\"\n");
		}
		return Done($"AeroBIM was added to {sFile}.");
	}

	static string AddToJson(string sFile, JObject server)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(sFile));
		// An existing file must be valid JSON. Otherwise JObject.Parse throws and DMCommand
		// reports the failure.
		var json = File.Exists(sFile) ? JObject.Parse(File.ReadAllText(sFile)) : new();
		(json["mcpServers"] as JObject ?? (JObject)(json["mcpServers"] = new JObject()))["aerobim"] = server;
		File.WriteAllText(sFile, $"{json}");
		return sFile;
	}
}
