using Autodesk.Revit.DB.Plumbing;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ZallaNix.MCP;

// MCP's streamable HTTP transport on localhost: each POSTed message goes to a stateless transport of an McpServer,
// whose tools run in Revit's API context.
public static class McpServerHost
{
    public const int Port = 48917;
    public static readonly string Url = $"http://localhost:{Port}/mcp";
    private static HttpListener listener;
    private static McpServerOptions options;

    public static void Start()
    {
        options = new()
        {
            ServerInfo = new() { Name = "AeroBIM", Version = Version.NameOnly },
            ToolCollection = new()
            {
                Tool("list_pipes", "The active document's pipes: id, system type, size (inches), sizing table, size lock.", () => InRevit(ListPipes)),
                Tool("get_settings", "The project's pipe-sizing settings.", () => InRevit(uiApp => Settings.Load(ActiveDocument(uiApp)))),
                Tool("calculate_pipe_sizes", "Sizes the run whose first pipe is pipe_id; each pipe's load, demand and size.", (long pipe_id) => InRevit(uiApp => Calculate(uiApp, pipe_id))),
            },
        };
        listener = new();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        Task.Run(Listen);
    }

    public static void Stop() => listener.Close();

    private static McpServerTool Tool(string sName, string sDescription, Delegate method) => McpServerTool.Create(method, new() { Name = sName, Description = sDescription });

    private static string InRevit(Func<UIApplication, object> f) => JsonConvert.SerializeObject(DMExternalEventHandlerSingleton.Instance().Run(f));

    private static Document ActiveDocument(UIApplication uiApp) => uiApp.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No document is open.");

    private static object ListPipes(UIApplication uiApp) => new FilteredElementCollector(ActiveDocument(uiApp)).OfClass(typeof(Pipe)).Select(p => new
    {
        id = p.Id.Value,
        systemType = p.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsValueString(),
        size = p.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble() * 12,
        data = DMUtil.Get<PipeData>(p) ?? new(),
    }).ToList();

    private static object Calculate(UIApplication uiApp, long pipeId)
    {
        var doc = ActiveDocument(uiApp);
        var unsized = new List<long>();
        var pipe = doc.GetElement(new(pipeId)) as Pipe ?? throw new ArgumentException($"{pipeId} is not a pipe.");
        return new { pipes = Sizing.Calculate(doc, pipe, unsized), unsized };
    }

    private static async Task Listen()
    {
        while (listener.IsListening)
        {
            try
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => Handle(context));
            }
            catch (Exception) when (!listener.IsListening)
            {
            }
        }
    }

    // A body that isn't JSON-RPC gets 400 with a parse error; the SDK answers the rest.
    private static async Task Handle(HttpListenerContext context)
    {
        var response = context.Response;
        JsonRpcMessage message = null;
        try
        {
            message = System.Text.Json.JsonSerializer.Deserialize<JsonRpcMessage>(context.Request.InputStream, McpJsonUtilities.DefaultOptions);
        }
        catch (System.Text.Json.JsonException)
        {
        }
        if (message == null)
        {
            var body = System.Text.Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"id\":null,\"error\":{\"code\":-32700,\"message\":\"Parse error\"}}");
            response.StatusCode = 400;
            response.ContentType = "application/json";
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
            return;
        }
        var transport = new StreamableHttpServerTransport { Stateless = true };
        await using var server = McpServer.Create(transport, options);
        var run = server.RunAsync();
        response.ContentType = "text/event-stream";
        if (!await transport.HandlePostRequestAsync(message, response.OutputStream, CancellationToken.None)) response.StatusCode = 202;
        response.Close();
        await transport.DisposeAsync();
    }
}
