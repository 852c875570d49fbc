using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using ZallaNix;
using ZallaNix.MCP;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Tests
{
    static string Bin = AppDomain.CurrentDomain.BaseDirectory + "/", Model = Bin + "../examples/model.json", Temp = Directory.CreateDirectory("/tmp/aerobim-test").FullName + "/", Family = Temp + "family.json";
    static Result started = Host.Start(Bin + "AeroBIM.addin");
    static Tests() => File.WriteAllText(Family, $"{JObject.Parse(File.ReadAllText(Model))["Elements"][9]["D"]}");
    static Document Doc => Host.App.ActiveUIDocument.Document;

    // Runs host commands on input lines, answering each dialog in turn with the grid's object, or the file name box.
    static string Do(string commands, string input = "", params Action<dynamic>[] answers)
    {
        var output = new StringWriter();
        var queue = new Queue<Action<dynamic>>(answers);
        Form last = null;
        EventHandler answer = (s, e) =>
        {
            var f = Application.OpenForms.Cast<Form>().LastOrDefault();
            if (f == null || f == last || queue.Count == 0) return;
            var controls = All(last = f).ToList();
            queue.Dequeue()(controls.OfType<PropertyGrid>().FirstOrDefault()?.SelectedObject ?? controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown));
            ((Button)f.AcceptButton).PerformClick();
        };
        Application.Idle += answer;
        Console.SetOut(output);
        Console.SetIn(new StringReader(input));
        foreach (var c in commands.Split(';')) Host.Do(c);
        Application.Idle -= answer;
        return $"{output}";
    }

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    // Pipe 10's parameters after Calculate: system type, diameter, then the ABIM_* values.
    static string Calculate(string commands = "", params Action<dynamic>[] answers) => Do(commands + "select 10;push Calculate", "", answers) + string.Join("|", Doc.GetElement(new(10)).P.Values);

    static string Mcp(string method, string args = "{}")
    {
        var post = new HttpClient().PostAsync(McpServerHost.Url, new StringContent(method == "" ? args : $"{{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"{method}\",\"params\":{args}}}"));
        while (!post.IsCompleted) if (Host.Q.TryTake(out var run, 50)) run();
        return $"{(int)post.Result.StatusCode} {post.Result.Content.ReadAsStringAsync().Result}";
    }

    [Fact]
    public void StartsAndShowsTheRibbonByThemeAndDocument()
    {
        Assert.True(started == Result.Succeeded && Main.bStartupComplete);
        Host.App.ActiveUIDocument = null;
        string ribbon = Do("theme dark;ribbon");
        Assert.Contains("Pipe Sizing-dark: Settings, Calculate", ribbon);
        Assert.DoesNotContain("-light", ribbon);
        Assert.DoesNotContain("Family-", ribbon);
        ribbon = Do($"theme light;open {Family};ribbon");
        Assert.Contains("Family-light: Family Edit\nHelp-light", ribbon);
        Assert.DoesNotContain("Pipe Sizing", ribbon);
    }

    [Fact]
    public void ButtonsRunThroughTheLoaderAsAvailable()
    {
        Host.App.ActiveUIDocument = null;
        Assert.Contains("Calculate: not available", Do("theme light;push Calculate"));
        Assert.Contains("Revit Version: 2025\nLicense: not activated\npush: About: Succeeded", Do("push About"));
    }

    [Theory]
    [InlineData("Help", "https://www.dorlera.example/help/aerobim/command-reference")]
    [InlineData("Remote Support", "https://www.dorlera.example/remote-support/")]
    [InlineData("Email Support", "mailto:support@dorlera.example?subject=AeroBIM%20Support&body=Version%3A%201.1%20Beta%201%2C%20Build%3A%2033716")]
    [InlineData("Send Project", "https://www.dorlera.example/send-project/")]
    public void HelpPagesOpenThroughTheShell(string button, string url)
    {
        File.WriteAllText(Temp + "xdg-open", $"#!/bin/sh\necho \"$1\" > {Temp}opened");
        System.Diagnostics.Process.Start("chmod", $"+x {Temp}xdg-open").WaitForExit();
        Environment.SetEnvironmentVariable("PATH", Temp + ":" + Environment.GetEnvironmentVariable("PATH"));
        File.Delete(Temp + "opened");
        Do($"theme light;push {button}");
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Temp + "opened") && File.ReadAllText(Temp + "opened") == url + "\n", 5000));
    }

    [Fact]
    public void LicenseAndUpdateCommandsTellWhyTheyFail()
    {
        Assert.Contains("update server could not be reached", Do("theme light;push Check for Updates"));
        Assert.Contains("No license key was entered", Do("push Update License", "", k => { }));
        Assert.Contains("could not be activated: the license server could not be reached", Do("push Update License;push About", "", k => k.Key = "ABC-123"));
        Assert.Contains("License: not activated", Do("push About"));
        Assert.Contains("No floating license is checked out", Do("push Check In License"));
    }

    [Fact]
    public void CalculateSizesEachPipeFromTheLoadsBeyondIt()
    {
        Assert.Contains("Select the first pipe", Do($"open {Model};push Calculate"));
        Assert.Contains("Sized 3 pipes.", Calculate());
        Assert.EndsWith("|0.0625|5.77777777777778|0.75\" 5.78 GPM|6 FU|5.78 GPM", Calculate());
        Assert.Equal("0.5\" 3 GPM 1 FU 0.75\" 5.22 GPM 5 FU", string.Join(" ", new[] { 11, 12 }.SelectMany(i => Doc.GetElement(new(i)).P.Values.Skip(3).Take(2))));
        Assert.Contains("No sizing table for the system type of pipes 13", Do("select 13;push Calculate"));
        var curve = Settings.Load(Doc).SystemTypes[0].DemandCurves[0];
        Assert.Equal((3, 20), (Sizing.Demand(curve, 0), Sizing.Demand(curve, 50)));
    }

    [Fact]
    public void ElementEditSetsTablesLocksAndFixtureLoads()
    {
        Do($"open {Model};push Settings;select 11;push Element Edit", "", s => s.SystemTypes[0].SizingTables.Add(new SizingTable { Name = "Small", Rows = { new() { Size = 0.5, MaxLoad = 1 } } }), d => d.SizeLock = true);
        Calculate();
        Assert.Equal(0.0625, Doc.GetElement(new(11)).get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble());
        Assert.Contains("0.5\" 8 GPM|6 FU + 2 GPM", Calculate("select 10;push Element Edit;select 31;push Element Edit;", d => d.SizingTable = "Small", l => l.Connectors[0].Flow = 2));
    }

    [Fact]
    public void FamilyEditSetsLoadsPerTypeInFamiliesAndProjects()
    {
        Do($"open {Family};push Family Edit", "", f => f.Types[0].Connectors[1].FixtureUnits = 3);
        Assert.Contains("\"FixtureUnits\":3.0", Doc.OwnerFamily.E.Values.First()["Json"]);
        Calculate($"open {Model};");
        Assert.Contains("0.75\" 7.44 GPM|9 FU", Calculate("select 31;push Family Edit;", f => f.Types[0].Connectors[0].FixtureUnits = 8));
        Assert.Contains("Sized 1 pipes.", Do($"push Settings;save {Temp}saved.json;open {Temp}saved.json;select 13;push Calculate", "", s => s.SystemTypes[0].Name = "Domestic Hot Water"));
    }

    [Fact]
    public void SizingTablesArePlacedAndEveryCopyIsRedrawn()
    {
        Assert.Contains("no sizing table named \"Nope\"", Do($"open {Model};push Place Sizing Table", "", m => m.Table = "Nope"));
        Do("push Place Sizing Table;push Project Options;push Place Sizing Table", "0 10\n50 10", m => { }, o => o.RowHeight = 2, m => { });
        var notes = Doc.Elements.OfType<TextNote>().ToList();
        Assert.Equal("10 9.5 10 8", string.Join(" ", notes[0].Coord.Y, notes[1].Coord.Y, notes[9].Coord.Y, notes[10].Coord.Y));
        Do($"copy 100 0 {string.Join(" ", notes.Take(9).Select(n => n.I))};delete {string.Join(" ", notes.Skip(9).Select(n => n.I))}");
        foreach (var title in new[] { "First", "Second" }) Do($"select {Doc.Elements.Last().I};push Format Sizing Table", "", f => f.Title = title);
        Assert.Equal("0,10 100,10", string.Join(" ", Doc.Elements.OfType<TextNote>().Where(n => n.Text == "Second").Select(n => $"{n.Coord.X},{n.Coord.Y}")));
        Assert.Equal(18, Doc.Elements.OfType<TextNote>().Count());
    }

    [Fact]
    public void CustomizationIsExportedAndImported()
    {
        File.WriteAllText(Temp + "bad.abimc", "{}");
        File.Delete(Temp + "c.abimc");
        Do($"open {Model};push Export Customization", "", d => d.Text = Temp + "c.abimc");
        string settings = JsonConvert.SerializeObject(Settings.Load(Doc));
        Doc.ProjectInformation.E.Clear();
        Assert.Contains("not an AeroBIM customization file", Do("push Import Customization", "", d => d.Text = Temp + "bad.abimc"));
        Assert.Empty(Settings.Load(Doc).SystemTypes);
        Do("push Import Customization", "", d => d.Text = Temp + "c.abimc");
        Assert.Equal(settings, JsonConvert.SerializeObject(Settings.Load(Doc)));
    }

    [Fact]
    public void McpAnswersToolsAndErrors()
    {
        Do($"open {Model}");
        Assert.Contains("\"serverInfo\":{\"name\":\"AeroBIM\"", Mcp("initialize", "{\"protocolVersion\":\"2025-06-18\",\"capabilities\":{},\"clientInfo\":{\"name\":\"t\",\"version\":\"1\"}}"));
        Assert.Contains("\"name\":\"calculate_pipe_sizes\"", Mcp("tools/list"));
        Assert.Contains("\\u0022Demand\\u0022:5.7777", Mcp("tools/call", "{\"name\":\"calculate_pipe_sizes\",\"arguments\":{\"pipe_id\":10}}"));
        Assert.Contains("0.75\" 5.78 GPM", string.Join("|", Doc.GetElement(new(10)).P.Values));
        Assert.StartsWith("400 {\"jsonrpc\":\"2.0\",\"id\":null,\"error\":{\"code\":-32700", Mcp("", "not json-rpc"));
        Assert.Contains("-32601", Mcp("nope"));
        Assert.Contains("Unknown tool", Mcp("tools/call", "{\"name\":\"nope\"}"));
    }

    [Theory]
    [InlineData("1", ".config/Claude/claude_desktop_config.json", "\"mcp-remote\",\n        \"http://localhost:48917/mcp\"")]
    [InlineData("2", ".claude.json", "\"type\": \"http\",\n      \"url\": \"http://localhost:48917/mcp\"")]
    [InlineData("3", ".codex/config.toml", "[mcp_servers.aerobim]\nurl = \"http://localhost:48917/mcp\"")]
    public void ConfigureAgentAddsAeroBIMOnceAndKeepsTheRest(string link, string file, string added)
    {
        file = Directory.CreateDirectory(Path.GetDirectoryName(Temp + file)).FullName + "/" + Path.GetFileName(file);
        File.WriteAllText(file, link == "3" ? "model = \"o3\"\n" : "{\"mcpServers\":{\"other\":{}}}");
        Do($"open {Model};push Configure AI Agent;push Configure AI Agent", $"{link}\n{link}\n");
        string text = File.ReadAllText(file);
        Assert.Contains(link == "3" ? "model = \"o3\"" : "\"other\": {}", text);
        Assert.True(text.Contains(added) && text.IndexOf(added) == text.LastIndexOf(added));
    }
}
