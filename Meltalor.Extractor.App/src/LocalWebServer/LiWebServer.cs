/*
 * Runs two HttpListener servers set up by LWebServerOptions: the main port answers page and API
 * requests, and the content port only serves files. A port left at 0 is picked free in the
 * constructor and kept across restarts. Each listener accepts on a background loop and hands each
 * request to its own task, and stop ends the loops by closing the listeners. An AsyncLocal flag
 * lets an API call ask for a restart that runs only after its own response is closed.
 */
using DirectSp;
using Ga4.Ga4Tracking;
using PortableStorage;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Meltalor.LocalWebServer;

/// <summary>
/// The instance ports copy the static defaults when an options object is created, so the defaults
/// must be set before then; a later change does not reach options that already exist.
/// </summary>
public class LWebServerOptions
{
    /// <summary>Settings of the program's start; 0 takes a free port.</summary>
    public static int DefaultPortNumber { get; set; }
    public static int DefaultContentPortNumber { get; set; }

    public Storage ContentStorage { get; set; }
    public object TargetObject { get; set; }
    public Type TargetType { get; set; }
    public Storage SpaStorage { get; set; }
    public string WorkspaceFolderPath { get; set; }
    public bool ListenToPublic { get; set; }
    public string AppVersion { get; set; }
    public Ga4Tracker Tracker { get; set; }
    public int PortNumber { get; set; } = DefaultPortNumber;
    public int ContentPortNumber { get; set; } = DefaultContentPortNumber;
}

/// <summary>
/// Serves the page from SpaStorage and answers API calls at /api/{member} (a JSON object of named
/// arguments in, {"result": ...} or {"error": ...} out) by invoking TargetType's members on
/// TargetObject; serves contentStorage's files on a second port.
/// </summary>
public class LiWebServer : IDisposable
{
    /// <summary>
    /// IncludeFields lets public fields, not only properties, serialize in results and deserialize
    /// into arguments; error replies use the default options.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new() { IncludeFields = true };
    private readonly LWebServerOptions _options;
    private HttpListener _listener;
    private HttpListener _contentListener;
    /// <summary>
    /// Being AsyncLocal, it reads true only inside a request task and what that task awaits, which
    /// lets restart tell a call made within an API call from one made outside.
    /// </summary>
    private static readonly AsyncLocal<bool> _inRequest = new();
    private bool _restartPending;

    public LiWebServer(LWebServerOptions options)
    {
        _options = options;
        contentStorage = options.ContentStorage;
        isBroadcasting = options.ListenToPublic;
        // A port of 0 means pick a free one, and the content port skips the main port's number: if
        // the main pick is 41000, the content pick is retried while it also returns 41000.
        portNumber = options.PortNumber != 0 ? options.PortNumber : FreePort();
        contentPortNumber = options.ContentPortNumber != 0 ? options.ContentPortNumber : FreePort(portNumber);
    }

    public int portNumber { get; }
    public int contentPortNumber { get; }
    public Storage contentStorage { get; set; }
    public bool isBroadcasting { get; set; }
    public Uri serverAddressLocal => new($"http://127.0.0.1:{portNumber}/");

    /// <summary>
    /// With broadcasting on, the loopback address comes first, followed by one address for each
    /// non-loopback IPv4 unicast address on each interface that is up.
    /// </summary>
    public Uri[] serverAddresses => isBroadcasting
        ? NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.OperationalStatus == OperationalStatus.Up)
            .SelectMany(x => x.GetIPProperties().UnicastAddresses)
            .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x.Address))
            .Select(x => new Uri($"http://{x.Address}:{portNumber}/"))
            .Prepend(serverAddressLocal).ToArray()
        : new[] { serverAddressLocal };

    /// <summary>A port that is free now and is not <paramref name="takenPort"/>, which the system may hand out again once it is let go.</summary>
    private static int FreePort(int takenPort = 0)
    {
        // Binding to port 0 makes the system choose the port, which is read back from
        // LocalEndpoint; stopping at once releases it for HttpListener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port == takenPort ? FreePort(takenPort) : port;
    }

    private HttpListener Listen(int port, Func<HttpListenerContext, Task> handler)
    {
        var listener = new HttpListener();
        if (isBroadcasting)
            listener.Prefixes.Add($"http://+:{port}/");
        else
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add($"http://localhost:{port}/");
        }
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, and that ends this loop;
                // stop depends on it.
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(async () =>
                {
                    _inRequest.Value = true;
                    // A handler failure becomes status 500; the response is closed in every case,
                    // and a failure while closing is ignored.
                    try { await handler(context); }
                    catch { context.Response.StatusCode = 500; }
                    finally { try { context.Response.Close(); } catch { } }
                    // This runs after the response is closed, so the caller gets its answer before
                    // the listeners go down. Both flags are cleared first: with _inRequest still
                    // true and no restart pending, restart would only set the flag again and
                    // return.
                    if (_restartPending)
                    {
                        _restartPending = false;
                        _inRequest.Value = false;
                        restart();
                    }
                });
            }
        });
        return listener;
    }

    /// <summary>
    /// restart calls this again after stop, on the port numbers fixed in the constructor, so a
    /// changed isBroadcasting takes effect then.
    /// </summary>
    public void start()
    {
        _listener = Listen(portNumber, HandleRequest);
        _contentListener = Listen(contentPortNumber, HandleContentRequest);
    }

    /// <summary>
    /// Asked for within an API call, the restart waits until that call has answered.
    /// </summary>
    public void restart()
    {
        if (_inRequest.Value && !_restartPending)
        {
            // The request task in Listen sees this flag and performs the restart.
            _restartPending = true;
            return;
        }
        stop();
        start();
    }

    private void stop()
    {
        _listener?.Close();
        _contentListener?.Close();
    }

    private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".txt" => "text/plain; charset=utf-8",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".svg" => "image/svg+xml",
        ".mp4" => "video/mp4",
        _ => "application/octet-stream"
    };

    private static async Task ServeFile(HttpListenerContext context, Storage storage, string path)
    {
        // A null storage or a missing path answers 404 with an empty body.
        if (storage == null || !storage.StreamExists(path))
        {
            context.Response.StatusCode = 404;
            return;
        }
        context.Response.ContentType = ContentType(path);
        using var stream = storage.OpenStreamRead(path);
        await stream.CopyToAsync(context.Response.OutputStream);
    }

    private Task HandleContentRequest(HttpListenerContext context)
    {
        return ServeFile(context, contentStorage, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath));
    }

    private async Task HandleRequest(HttpListenerContext context)
    {
        // The folder path is escaped so the header value stays URL-safe ASCII; an unset path sends
        // an empty value.
        context.Response.Headers["Server"] = "LiWebServer/" + _options.AppVersion;
        context.Response.Headers["X-Workspace-Folder"] = Uri.EscapeDataString(_options.WorkspaceFolderPath ?? "");
        var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
        if (!path.StartsWith("/api/"))
        {
            await ServeFile(context, _options.SpaStorage, path == "/" ? "/index.html" : path);
            return;
        }

        DirectSpContext.Current = new DirectSpContext
        {
            UserAgent = context.Request.UserAgent,
            IsLocalRequest = IPAddress.IsLoopback(context.Request.RemoteEndPoint.Address)
        };
        var body = await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
        string json;
        try
        {
            // The text after "/api/" names the member, e.g. "/api/start" gives "start". An empty
            // or whitespace body gives a default element, so every parameter falls back to its
            // default; malformed JSON throws and becomes a 400.
            var result = await Invoke(path["/api/".Length..], string.IsNullOrWhiteSpace(body) ? default : JsonDocument.Parse(body).RootElement);
            json = JsonSerializer.Serialize(new { result }, _jsonOptions);
        }
        catch (Exception ex)
        {
            // Reflection wraps exceptions thrown by the target, so the inner exception's message
            // is the one sent back and tracked.
            if (ex is TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;
            // Tracking is not awaited, and a null Tracker skips it; a failed post only faults the
            // discarded task.
            _ = _options.Tracker?.TrackErrorByTag("api", ex.Message);
            context.Response.StatusCode = 400;
            json = JsonSerializer.Serialize(new { error = ex.Message });
        }
        context.Response.ContentType = "application/json; charset=utf-8";
        var bytes = Encoding.UTF8.GetBytes(json);
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    private async Task<object> Invoke(string memberName, JsonElement args)
    {
        var property = _options.TargetType.GetProperty(memberName);
        if (property != null)
            return property.GetValue(_options.TargetObject);

        // A property is tried first and is read with no arguments; a name that matches neither
        // throws, and the caller turns that into a 400 carrying the message.
        var method = _options.TargetType.GetMethod(memberName) ?? throw new MissingMethodException(memberName);
        var values = method.GetParameters().Select(parameter =>
        {
            // Arguments bind by parameter name and extra JSON properties are ignored. A missing
            // value, a JSON null, or a body that is not an object gives the parameter's default
            // value, or null where it has none.
            if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(parameter.Name!, out var value) || value.ValueKind == JsonValueKind.Null)
                return parameter.HasDefaultValue ? parameter.DefaultValue : null;
            // An object parameter takes a string as its plain text and any other value as raw
            // JSON: 5 becomes "5", and {"a":1} becomes that text.
            if (parameter.ParameterType == typeof(object))
                return value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
            return value.Deserialize(parameter.ParameterType, _jsonOptions);
        }).ToArray();

        var result = method.Invoke(_options.TargetObject, values);
        // A returned task is awaited first; for a Task<T>, Result is read by reflection because T
        // isn't known here.
        if (result is Task task)
        {
            await task;
            return task.GetType().IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
        }
        return result;
    }

    public void Dispose()
    {
        stop();
    }
}
