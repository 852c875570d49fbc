/*
 * Exposes pipe data to AI agents over the Model Context Protocol on a local HTTP listener. Start
 * accepts requests in a background loop and hands each one to Handle on its own task. Handle
 * builds a fresh stateless server for each post from the shared options. The three tools of that
 * server run their work through InRevit, which queues it for Revit's API context through the
 * external-event singleton, waits for it and returns the result as JSON text.
 */
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace ZallaNix.MCP;

public static class McpServerHost
{
	public const string Url = "http://localhost:48917/mcp";
	static HttpListener listener;
	static McpServerOptions options = new()
	{
		ServerInfo = new() { Name = "AeroBIM", Version = Version.NameOnly },
		ToolCollection = new()
		{
			Tool("list_pipes", "The pipes: id, system type, size (in), sizing table, size lock.", () => InRevit(doc => new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Select(p => new
			{
				id = p.Id.Value,
				systemType = p.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsValueString(),
				size = p.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble() * 12,
				data = DMUtil.Get<PipeData>(p) ?? new(),
			}))),
			Tool("get_settings", "The pipe-sizing settings.", () => InRevit(Settings.Load)),
			Tool("calculate_pipe_sizes", "Sizes the run from its first pipe.", (long pipe_id) => InRevit(doc =>
			{
				// Ids of pipes whose system type has no sizing table with rows are collected here
				// and returned alongside the sized pipes.
				var unsized = new List<long>();
				// An id that is missing or is not a pipe throws ArgumentException, which the
				// external-event task rethrows to the caller of InRevit.
				var pipe = doc.GetElement(new(pipe_id)) as Pipe ?? throw new ArgumentException($"{pipe_id} is not a pipe.");
				return new { pipes = Sizing.Calculate(doc, pipe, unsized), unsized };
			})),
		},
	};

	public static void Start()
	{
		(listener = new()).Prefixes.Add(Url + "/");
		listener.Start();
		Task.Run(async () =>
		{
			while (listener.IsListening)
			{
				var context = await listener.GetContextAsync();
				// This task is not awaited, so a slow request does not hold up accepting the next
				// one.
				_ = Task.Run(() => Handle(context.Request, context.Response));
			}
		});
	}

	public static void Stop() => listener.Close();

	static McpServerTool Tool(string sName, string sDescription, Delegate method) => McpServerTool.Create(method, new() { Name = sName, Description = sDescription });

	static string InRevit(Func<Document, object> f) => JsonConvert.SerializeObject(DMExternalEventHandlerSingleton.Instance().Run(uiApp => f(uiApp.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No model is open."))));

	static async Task Handle(HttpListenerRequest request, HttpListenerResponse response)
	{
		JsonRpcMessage message = null;
		// Malformed JSON is swallowed and treated like a null message, which gets the JSON-RPC
		// parse error below.
		try { message = System.Text.Json.JsonSerializer.Deserialize<JsonRpcMessage>(request.InputStream, McpJsonUtilities.DefaultOptions); } catch (System.Text.Json.JsonException) { }
		if (message == null)
		{
			var body = System.Text.Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"id\":null,\"error\":{\"code\":-32700,\"message\":\"Parse error\"}}");
			(response.StatusCode, response.ContentType) = (400, "application/json");
			response.OutputStream.Write(body, 0, body.Length);
		}
		else
		{
			var transport = new StreamableHttpServerTransport { Stateless = true };
			await using var server = McpServer.Create(transport, options);
			// The server loop is started before the transport handles the post. The server is
			// disposed by the using when Handle returns.
			_ = server.RunAsync();
			response.ContentType = "text/event-stream";
			// When the transport returns false, the status is set to 202.
			if (!await transport.HandlePostRequestAsync(message, response.OutputStream, default)) response.StatusCode = 202;
		}
		response.Close();
	}
}
