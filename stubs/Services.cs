// A stand-in for Prunable's licence service and update service, for tests and trying the app out.
// It is not the real service and never grants anything: every activation, validation,
// deactivation and trial is refused with the answer the real licence service gives for a key it
// doesn't know. The update side answers with the version given on the command line.
//
//   dotnet run stubs/Services.cs -- <port> <version>
//
// It listens on http://127.0.0.1:<port>/ and prints "Listening on …" once it does.
using System.Net;
using System.Text;
using System.Text.Json;

if (args.Length != 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: dotnet run stubs/Services.cs -- <port> <version>");
    return 2;
}
var version = JsonEncodedText.Encode(args[1]);
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Listening on http://127.0.0.1:{port}/");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var (status, body) = request.Url!.AbsolutePath switch
    {
        "/latest.json" when request.HttpMethod == "GET" => (200, $$"""{"version":"{{version}}"}"""),
        // activate, validate, deactivate, trial
        var path when path.StartsWith("/api/license/") && request.HttpMethod == "POST"
            => (404, """{"ok":false,"error":"not_found"}"""),
        _ => (404, """{"error":"no_such_endpoint"}"""),
    };
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.ContentLength64 = bytes.Length;
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}
