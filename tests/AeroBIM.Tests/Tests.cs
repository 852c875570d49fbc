using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using ZallaNix;
using ZallaNix.MCP;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Tests
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory + "/", Model = Bin + "../examples/model.json", Temp = Directory.CreateDirectory(Path.GetTempPath() + "aerobim-test").FullName + "/";
    static Result started = Host.Start(Bin + "AeroBIM.addin");

    // Runs host commands with input lines, answering each dialog in turn: an Action edits the PropertyGrid's
    // object, a string is a file name. Returns what was printed.
    static string Do(string commands, string input = "", params object[] answers)
    {
        var output = new StringWriter();
        var queue = new Queue<object>(answers);
        Form last = null;
        EventHandler answer = (s, e) =>
        {
            var f = Application.OpenForms.Cast<Form>().LastOrDefault();
            if (f == null || f == last || queue.Count == 0) return;
            var controls = All(last = f).ToList();
            var a = queue.Dequeue();
            if (a is string file) controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
            else ((Action<object>)a)(controls.OfType<PropertyGrid>().First().SelectedObject);
            ((Button)f.AcceptButton).PerformClick();
        };
        Application.Idle += answer;
        Console.SetOut(output);
        Console.SetIn(new StringReader(input));
        foreach (var c in commands.Split(';')) Host.Do(c);
        Application.Idle -= answer;
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        return $"{output}";
    }

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    static Document Doc => Host.App.ActiveUIDocument.Document;

    // A pipe's parameter values: system type, diameter, ABIM_Flow, ABIM_FlowLabel, ABIM_FlowStep1Label, ...
    static string Values(long id) => string.Join("|", Doc.GetElement(new(id)).P.Values);

    static Action<object> Edit<T>(Action<T> edit) => o => edit((T)o);

    static string Calculate(string commands = "", params object[] answers) => Do($"{commands}select 10;push Calculate", "", answers) + Values(10) + Values(11) + Values(12);

    static string Rpc(string method, string args = "{}") => $"{{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"{method}\",\"params\":{args}}}";

    // Posts to the MCP endpoint while running Revit's raised events here.
    static string Mcp(string body)
    {
        var post = new HttpClient().PostAsync(McpServerHost.Url, new StringContent(body));
        while (!post.IsCompleted) if (Host.Q.TryTake(out var run, 50)) run();
        return $"{(int)post.Result.StatusCode} {post.Result.Content.ReadAsStringAsync().Result}";
    }

    [Fact]
    public void StartsThroughTheManifest()
    {
        Assert.Equal(Result.Succeeded, started);
        Assert.True(Main.bStartupComplete);
    }

    [Fact]
    public void RibbonShowsByThemeAndDocument()
    {
        Host.App.ActiveUIDocument = null;
        Assert.Equal("theme: dark\n", Do("theme dark"));
        string ribbon = Do("ribbon");
        Assert.Contains("Pipe Sizing-dark: Settings, Calculate", ribbon);
        Assert.DoesNotContain("-light", ribbon);
        Assert.DoesNotContain("Family-dark", ribbon);
        File.WriteAllText(Temp + "family.json", $"{Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Model))["Elements"][9]["D"]}");
        ribbon = Do($"theme light;open {Temp}family.json;ribbon");
        Assert.Contains("Family-light: Family Edit\nHelp-light", ribbon);
        Assert.DoesNotContain("Pipe Sizing", ribbon);
    }

    [Fact]
    public void ButtonsRunThroughTheLoader()
    {
        Host.App.ActiveUIDocument = null;
        Assert.Contains("push: Calculate: not available", Do("theme light;push Calculate"));
        Assert.Contains($"Revit Version: 2025\nLicense: not activated\npush: About: Succeeded", Do("push About"));
    }

    [Theory]
    [InlineData("Help", "https://www.dorlera.example/help/aerobim/command-reference")]
    [InlineData("Remote Support", "https://www.dorlera.example/remote-support/")]
    [InlineData("Email Support", "mailto:support@dorlera.example?subject=AeroBIM%20Support&body=Version%3A%201.1%20Beta%201%2C%20Build%3A%2033716")]
    [InlineData("Send Project", "https://www.dorlera.example/send-project/")]
    public void HelpPagesOpenThroughTheShell(string button, string url)
    {
        File.WriteAllText(Temp + "xdg-open", $"#!/bin/sh\necho \"$1\" > {Temp}opened\n");
        System.Diagnostics.Process.Start("chmod", $"+x {Temp}xdg-open").WaitForExit();
        Environment.SetEnvironmentVariable("PATH", Temp + ":" + Environment.GetEnvironmentVariable("PATH"));
        File.Delete(Temp + "opened");
        Do("push " + button);
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Temp + "opened") && File.ReadAllText(Temp + "opened") == url + "\n", 5000));
    }

    [Fact]
    public void LicenseAndUpdateCommandsTellWhyTheyFail()
    {
        Assert.Contains("The update server could not be reached", Do("push Check for Updates"));
        Assert.Contains("No license key was entered", Do("push Update License", "", Edit<LicenseKey>(k => { })));
        Assert.Contains("could not be activated: the license server could not be reached", Do("push Update License", "", Edit<LicenseKey>(k => k.Key = "ABC-123")));
        Assert.Contains("License: not activated", Do("push About"));
        Assert.Contains("No floating license is checked out", Do("push Check In License"));
    }

    [Fact]
    public void CalculateSizesTheRunBeyondEachPipe()
    {
        Assert.Contains("Select the first pipe", Do($"open {Model};push Calculate"));
        Assert.Contains("Sized 3 pipes.", Calculate());
        Assert.Contains("0.75\" 5.78 GPM|6 FU|5.78 GPM", Values(10));
        Assert.Contains("0.5\" 3 GPM|1 FU", Values(11));
        Assert.Contains("0.75\" 5.22 GPM|5 FU", Values(12));
        Assert.Contains("No sizing table for the system type of pipes 13", Do("select 13;push Calculate"));
        Assert.Equal(3, Sizing.Demand(Settings.Load(Doc).SystemTypes[0].DemandCurves[0], 0));
        Assert.Equal(20, Sizing.Demand(Settings.Load(Doc).SystemTypes[0].DemandCurves[0], 50));
    }

    [Fact]
    public void ElementEditSetsTablesLocksAndFixtureLoads()
    {
        Do($"open {Model};push Settings;select 11;push Element Edit", "", Edit<Settings>(s => s.SystemTypes[0].SizingTables.Add(new() { Name = "Small", Rows = { new() { Size = 0.5, MaxLoad = 1 } } })), Edit<PipeData>(d => d.SizeLock = true));
        Assert.Contains("|0.0625|3|0.75\" 3 GPM|1 FU", Calculate());
        Assert.Contains("0.5\" 8 GPM|6 FU + 2 GPM", Calculate("select 10;push Element Edit;select 31;push Element Edit;", Edit<PipeData>(d => d.SizingTable = "Small"), Edit<TypeLoads>(l => l.Connectors[0].Flow = 2)));
    }

    [Fact]
    public void FamilyEditSetsLoadsPerTypeInFamiliesAndProjects()
    {
        Do($"open {Temp}family.json;push Family Edit", "", Edit<FamilyLoads>(f => f.Types[0].Connectors[1].FixtureUnits = 3));
        Assert.Equal(3, ZallaNix.Utilities.DMUtil.Get<List<TypeLoads>>(Doc.OwnerFamily)[0].Connectors[1].FixtureUnits);
        Calculate($"open {Model};");
        Assert.Contains("0.75\" 7.44 GPM|9 FU", Calculate("select 31;push Family Edit;", Edit<FamilyLoads>(f => f.Types[0].Connectors[0].FixtureUnits = 8)));
    }

    [Fact]
    public void SettingsAreKeptAfterSaveAndReopen()
    {
        Do($"open {Model};push Settings;save {Temp}saved.json;open {Temp}saved.json", "", Edit<Settings>(s => s.SystemTypes[0].Name = "Domestic Hot Water"));
        Assert.Contains("Sized 1 pipes.", Do("select 13;push Calculate"));
    }

    [Fact]
    public void SizingTablesArePlacedAndEveryCopyIsRedrawn()
    {
        Assert.Contains("no sizing table named \"Nope\"", Do($"open {Model};push Place Sizing Table", "", Edit<NoteMark>(m => m.Table = "Nope")));
        Do("push Place Sizing Table;push Project Options;push Place Sizing Table", "0 10\n50 10\n", Edit<NoteMark>(m => { }), Edit<Options>(o => o.RowHeight = 2), Edit<NoteMark>(m => { }));
        var notes = Doc.Elements.OfType<TextNote>().ToList();
        Assert.Equal(new double[] { 10, 9.5, 10, 8 }, notes.Where(n => n.Coord.X == 0 || n.Coord.X == 50).Select(n => n.Coord.Y).Distinct().Take(2).Concat(notes.Skip(9).Select(n => n.Coord.Y).Distinct().Take(2)));
        Do($"copy 100 0 {string.Join(" ", notes.Take(9).Select(n => n.I))};delete {string.Join(" ", notes.Skip(9).Select(n => n.I))}");
        foreach (var title in new[] { "First", "Second" }) Do($"select {Doc.Elements.OfType<TextNote>().Last().I};push Format Sizing Table", "", Edit<Format>(f => f.Title = title));
        Assert.Equal("0,10 100,10", string.Join(" ", Doc.Elements.OfType<TextNote>().Where(n => n.Text == "Second").Select(n => $"{n.Coord.X},{n.Coord.Y}")));
        Assert.Equal(18, Doc.Elements.OfType<TextNote>().Count());
    }

    [Fact]
    public void CustomizationIsExportedAndImported()
    {
        File.WriteAllText(Temp + "bad.abimc", "{\"x\":1}");
        File.Delete(Temp + "c.abimc");
        Do($"open {Model};push Export Customization", "", Temp + "c.abimc");
        string settings = JsonConvert.SerializeObject(Settings.Load(Doc));
        Doc.ProjectInformation.E.Clear();
        Assert.Contains("not an AeroBIM customization file", Do("push Import Customization", "", Temp + "bad.abimc"));
        Assert.Empty(Settings.Load(Doc).SystemTypes);
        Do("push Import Customization", "", Temp + "c.abimc");
        Assert.Equal(settings, JsonConvert.SerializeObject(Settings.Load(Doc)));
    }

    [Fact]
    public void McpServesTheToolsAndErrors()
    {
        Do($"open {Model}");
        Assert.Contains("\"serverInfo\":{\"name\":\"AeroBIM\"", Mcp(Rpc("initialize", "{\"protocolVersion\":\"2025-06-18\",\"capabilities\":{},\"clientInfo\":{\"name\":\"t\",\"version\":\"1\"}}")));
        Assert.Contains("\"name\":\"calculate_pipe_sizes\"", Mcp(Rpc("tools/list")));
        Assert.Contains("\\u0022Demand\\u0022:5.7777", Mcp(Rpc("tools/call", "{\"name\":\"calculate_pipe_sizes\",\"arguments\":{\"pipe_id\":10}}")));
        Assert.Contains("0.75\" 5.78 GPM", Values(10));
        Assert.StartsWith("400 {\"jsonrpc\":\"2.0\",\"id\":null,\"error\":{\"code\":-32700", Mcp("not json-rpc"));
        Assert.Contains("-32601", Mcp(Rpc("nope")));
        Assert.Contains("Unknown tool", Mcp(Rpc("tools/call", "{\"name\":\"nope\"}")));
    }

    [Theory]
    [InlineData("1", ".config/Claude/claude_desktop_config.json", "\"args\": [\n        \"-y\",\n        \"mcp-remote\",\n        \"http://localhost:48917/mcp\"")]
    [InlineData("2", ".claude.json", "\"aerobim\": {\n      \"type\": \"http\",\n      \"url\": \"http://localhost:48917/mcp\"")]
    [InlineData("3", ".codex/config.toml", "[mcp_servers.aerobim]\nurl = \"http://localhost:48917/mcp\"")]
    public void ConfigureAgentAddsAeroBIMOnceAndKeepsTheRest(string link, string file, string added)
    {
        file = Directory.CreateDirectory(Path.GetDirectoryName("/tmp/aerobim-test/" + file)).FullName + "/" + Path.GetFileName(file);
        File.WriteAllText(file, link == "3" ? "model = \"o3\"\n" : "{\"mcpServers\":{\"other\":{}},\"theme\":\"dark\"}");
        Do($"open {Model};push Configure AI Agent;push Configure AI Agent", $"{link}\n{link}\n");
        string text = File.ReadAllText(file);
        Assert.Contains(link == "3" ? "model = \"o3\"" : "\"other\": {}", text);
        Assert.Equal(text.IndexOf(added), text.LastIndexOf(added));
        Assert.Contains(added, text);
    }
}
