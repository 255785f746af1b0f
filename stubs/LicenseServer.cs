// Stand-in for the licence server: it grants nothing and answers every request with 403 LICENSE_INVALID.
// Start: dotnet run stubs/LicenseServer.cs [PORT]   (listens on 127.0.0.1, port 5080 by default)
using System.Net;
using System.Text;

var port = args.Length > 0 ? args[0] : "5080";
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Licence-server stand-in on http://127.0.0.1:{port}/ refuses every request.");
byte[] refusal = Encoding.UTF8.GetBytes("{\"code\":\"LICENSE_INVALID\"}");
while (true)
{
    var context = await listener.GetContextAsync();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.PathAndQuery} -> 403 LICENSE_INVALID");
    context.Response.StatusCode = 403;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(refusal);
    context.Response.Close();
}
