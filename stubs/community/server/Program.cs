/*
 * Stand-in server for the remote Community service, which cannot be had here: it serves the
 * in-memory CommunityStandIn (../CommunityStandIn.cs) over HTTP so that the running app reaches it
 * through RAG_COMMUNITY_URL. Every request goes to one stand-in through an HttpMessageInvoker with
 * its method, path and query, headers and body; the status, headers and body come back as they
 * are. Each account named by --moderator (the option may repeat) gets moderator rights as soon as
 * it has signed up.
 *
 *   dotnet run --project stubs/community/server -- --port 54330 --moderator mod@example.com
 */
using System.Net;
using ZenbeRa.Community.StandIn;

var port = 54330;
var moderators = new List<string>();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--moderator") moderators.Add(args[i + 1]);
    else throw new ArgumentException($"Unknown option {args[i]}.");
}

var standIn = new CommunityStandIn();
using var invoker = new HttpMessageInvoker(standIn);
var address = new Uri($"http://127.0.0.1:{port}/");
using var listener = new HttpListener();
listener.Prefixes.Add(address.ToString());
listener.Start();
Console.WriteLine($"Community stand-in listening on {address}");

while (true)
{
    var context = await listener.GetContextAsync();
    try
    {
        using var body = new MemoryStream();
        await context.Request.InputStream.CopyToAsync(body);
        using var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), new Uri(address, context.Request.RawUrl))
        {
            Content = new ByteArrayContent(body.ToArray()),
        };
        foreach (var name in context.Request.Headers.AllKeys.OfType<string>())
        {
            var values = context.Request.Headers.GetValues(name) ?? [];
            if (!request.Headers.TryAddWithoutValidation(name, values)) request.Content.Headers.TryAddWithoutValidation(name, values);
        }
        using var response = await invoker.SendAsync(request, CancellationToken.None);
        // An account named by --moderator gets its rights once it exists.
        foreach (var email in moderators.ToList())
        {
            try { standIn.GrantModerator(email); moderators.Remove(email); }
            catch (KeyNotFoundException) { }
        }
        var bytes = await response.Content.ReadAsByteArrayAsync();
        context.Response.StatusCode = (int)response.StatusCode;
        foreach (var (name, values) in response.Headers.Concat(response.Content.Headers))
        {
            if (name == "Content-Type") context.Response.ContentType = string.Join(", ", values);
            else if (name != "Content-Length") context.Response.AddHeader(name, string.Join(", ", values));
        }
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
    }
    catch (Exception error)
    {
        Console.Error.WriteLine(error);
        context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
    }
    finally
    {
        context.Response.Close();
    }
}
