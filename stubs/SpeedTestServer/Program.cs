// Stand-in for the public speed-test server that SpeedTest measures against, which these
// machines can't reach. It does the real work for the two calls SpeedTest makes, on 127.0.0.1
// and the port given as the first argument:
//   GET  /__down?bytes=N  streams N bytes, with a cf-ray header ending in "-" and a location code;
//   POST /__up            reads the whole body and discards it.
using System.Net;

const string Location = "LCL";
int port = int.Parse(args[0]);
var block = new byte[64 * 1024];
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Hız testi sunucusu: http://127.0.0.1:{port}");

while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(context));
}

async Task Handle(HttpListenerContext context)
{
    var request = context.Request;
    var response = context.Response;
    try
    {
        if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/__down")
        {
            long left = long.Parse(request.QueryString["bytes"] ?? "0");
            response.Headers["cf-ray"] = $"{Random.Shared.NextInt64():x16}-{Location}";
            response.ContentLength64 = left;
            while (left > 0)
            {
                int n = (int)Math.Min(left, block.Length);
                await response.OutputStream.WriteAsync(block.AsMemory(0, n));
                left -= n;
            }
        }
        else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/__up")
        {
            await request.InputStream.CopyToAsync(Stream.Null);
        }
        else
        {
            response.StatusCode = 404;
        }
        response.Close();
    }
    catch (Exception ex) when (ex is HttpListenerException or IOException or FormatException)
    {
        // The client went away mid-stream (SpeedTest cancels its phases) or sent a bad count.
        response.Abort();
    }
}
