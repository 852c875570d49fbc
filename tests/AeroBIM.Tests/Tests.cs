/*
 * Runs each case of tests/cases.txt as an xUnit theory against the stub host. The static
 * constructor clears the temp folder, writes a family file cut from the example model, puts tests
 * first on PATH and starts the add-in once for all cases. Run sends commands to Host.Do,
 * standard-input lines through Console.In and dialog answers from an Application.Idle handler, and
 * captures Console output for the checks.
 */
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using ZallaNix.MCP;

// Runs cases.txt in the host: "> " a host command, or mcp BODY, file PATH TEXT, cat PATH, close; "| " input; "? " a
// dialog's answer, JSON members to merge or a file name; "< " or "! " text the output since holds, or doesn't.
public class Tests
{
	static string Dir = AppDomain.CurrentDomain.BaseDirectory + "/../", Temp = "/tmp/aerobim-test/", Model = Dir + "examples/model.json";
	/// <summary>
	/// Cases are split on blank lines and keyed by their first line, so a repeated first line makes
	/// ToDictionary throw.
	/// </summary>
	static Dictionary<string, string[]> cases = File.ReadAllText(Dir + "tests/cases.txt").Split(new[] { "\n\n" }, 0).Select(c => c.Trim().Split('\n')).ToDictionary(c => c[0]);
	public static IEnumerable<object[]> Names => cases.Keys.Select(k => new[] { k });

	static Tests()
	{
		if (Directory.Exists(Temp)) Directory.Delete(Temp, true);
		File.WriteAllText(Directory.CreateDirectory(Temp).FullName + "family.json", $"{JObject.Parse(File.ReadAllText(Model))["Elements"][8]["D"]}");
		Environment.SetEnvironmentVariable("PATH", Dir + "tests:" + Environment.GetEnvironmentVariable("PATH"));
		Assert.Equal(Result.Succeeded, Host.Start(Dir + "bin/AeroBIM.addin"));
	}

	[Theory, MemberData(nameof(Names))]
	public void Run(string name)
	{
		var lines = cases[name].Skip(1).Select(l => l.Replace("$TEMP/", Temp).Replace("$MODEL", Model)).ToList();
		var answers = new Queue<string>(lines.Where(l => l[0] == '?').Select(l => l.Substring(1).Trim()));
		var output = new StringWriter();
		int from = 0;
		char prev = ' ';
		Form last = null;
		EventHandler answer = (s, e) =>
		{
			var f = Application.OpenForms.Cast<Form>().LastOrDefault();
			// Skips the form answered last, so one dialog takes one answer however many idle
			// events fire.
			if (f == null || f == last || answers.Count == 0) return;
			var o = All(last = f).OfType<PropertyGrid>().FirstOrDefault()?.SelectedObject;
			// Without a PropertyGrid the answer is typed into the first editable combo box; with
			// one, it is merged into the object's JSON, arrays by index, and written back.
			if (o == null) All(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = answers.Dequeue();
			else
			{
				var json = JObject.FromObject(o);
				json.Merge(JObject.Parse("{" + answers.Dequeue() + "}"), new() { MergeArrayHandling = MergeArrayHandling.Merge });
				JsonConvert.PopulateObject($"{json}", o, new() { ObjectCreationHandling = ObjectCreationHandling.Replace });
			}
			((Button)f.AcceptButton).PerformClick();
		};
		Application.Idle += answer;
		Console.SetOut(output);
		Console.SetIn(new StringReader(string.Join("\n", lines.Where(l => l[0] == '|').Select(l => l.Substring(2)))));
		foreach (var l in lines)
		{
			string arg = (l + " ").Substring(2).Trim().Replace("\\n", "\n");
			// The two padding spaces make Split return three items, so w[1] and w[2] exist even
			// for short commands.
			var w = (arg + "  ").Split(new[] { ' ' }, 3);
			if (l[0] == '<') Assert.Contains(arg, $"{output}".Substring(from));
			if (l[0] == '!') Assert.DoesNotContain(arg, $"{output}".Substring(from));
			// The checked output restarts at a command that follows < or ! lines, so a run of
			// checks all see the same output.
			if (l[0] == '>' && "<!".IndexOf(prev) >= 0) from = $"{output}".Length;
			prev = l[0];
			if (l[0] != '>') continue;
			if (w[0] == "mcp") Console.WriteLine(Mcp(arg.Substring(4)));
			else if (w[0] == "file") { Directory.CreateDirectory(Path.GetDirectoryName(w[1])); File.WriteAllText(w[1], w[2].Trim()); }
			else if (w[0] == "cat") { Thread.Sleep(1000); Console.WriteLine(File.ReadAllText(w[1])); }
			else if (w[0] == "close") Host.App.ActiveUIDocument = null;
			else Host.Do(arg);
		}
		Application.Idle -= answer;
	}

	static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

	// Posts to the endpoint, running raised events meanwhile.
	static string Mcp(string body)
	{
		var post = new HttpClient().PostAsync(McpServerHost.Url, new StringContent(body));
		while (!post.IsCompleted) if (Host.Q.TryTake(out var run, 50)) run();
		return $"{(int)post.Result.StatusCode} {post.Result.Content.ReadAsStringAsync().Result}";
	}
}
