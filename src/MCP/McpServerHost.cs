using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZallaNix.PipeSizing;
using ZallaNix.Utilities;

namespace ZallaNix.MCP
{
    /// <summary>
    /// MCP's streamable HTTP transport on localhost: each POSTed message goes to a stateless transport of an
    /// McpServer; the tools run in Revit's API context.
    /// </summary>
    public static class McpServerHost
    {
        public const int Port = 48917;
        public static readonly string Url = $"http://localhost:{Port}/mcp";
        private static HttpListener listener;
        private static McpServerOptions options;

        public static void Start()
        {
            options = new McpServerOptions
            {
                ServerInfo = new Implementation { Name = "AeroBIM", Version = Version.NameOnly },
                ToolCollection = new McpServerPrimitiveCollection<McpServerTool>
                {
                    Tool("list_pipes", "Lists the pipes of the active document: id, system type, size in inches, sizing table and size lock.", (Func<string>)(() => InRevit(ListPipes))),
                    Tool("get_settings", "Reads the project's pipe-sizing settings.", (Func<string>)(() => InRevit(uiApp => Settings.Load(ActiveDocument(uiApp))))),
                    Tool("calculate_pipe_sizes", "Sizes the run that starts at pipe_id, its first pipe, and returns each pipe's load, demand and size.", (Func<long, string>)(pipe_id => InRevit(uiApp => Calculate(uiApp, pipe_id)))),
                },
            };
            listener = new HttpListener();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(Listen);
        }

        public static void Stop() => listener.Close();

        private static McpServerTool Tool(string sName, string sDescription, Delegate method) => McpServerTool.Create(method, new McpServerToolCreateOptions { Name = sName, Description = sDescription });

        private static string InRevit(Func<UIApplication, object> f) => JsonConvert.SerializeObject(DMExternalEventHandlerSingleton.Instance().Run(f));

        private static Document ActiveDocument(UIApplication uiApp) => uiApp.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No document is open in Revit.");

        private static object ListPipes(UIApplication uiApp)
        {
            return new FilteredElementCollector(ActiveDocument(uiApp)).OfClass(typeof(Pipe)).Select(p => new
            {
                id = p.Id.Value,
                systemType = p.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsValueString(),
                size = p.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble() * 12,
                sizingTable = DMUtil.Get<PipeData>(p)?.SizingTable,
                sizeLock = DMUtil.Get<PipeData>(p)?.SizeLock ?? false,
            }).ToList();
        }

        private static object Calculate(UIApplication uiApp, long pipeId)
        {
            var doc = ActiveDocument(uiApp);
            var pipe = doc.GetElement(new ElementId(pipeId)) as Pipe ?? throw new ArgumentException($"{pipeId} is not the id of a pipe.");
            var unsized = new List<long>();
            return new { pipes = Sizing.Calculate(doc, pipe, unsized), unsized };
        }

        private static async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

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
                response.StatusCode = 400;
                response.ContentType = "application/json";
                var body = Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"id\":null,\"error\":{\"code\":-32700,\"message\":\"Parse error\"}}");
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
                return;
            }
            var transport = new StreamableHttpServerTransport { Stateless = true };
            var server = McpServer.Create(transport, options);
            var run = server.RunAsync();
            response.ContentType = "text/event-stream";
            if (!await transport.HandlePostRequestAsync(message, response.OutputStream, CancellationToken.None))
            {
                response.StatusCode = 202;
            }
            response.Close();
            await transport.DisposeAsync();
            await server.DisposeAsync();
        }
    }
}
