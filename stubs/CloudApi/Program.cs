// Stand-in for the cloud production service that the synchroniser talks to, which can't be had
// here: its OAuth token endpoint, REST API, login endpoint and websocket, on 127.0.0.1 only.
// Usage: dotnet CloudApi.dll <port> <data.json>   (sample-data.json beside it shows the data)
// Every answer is computed from the request and the data file. See CloudService.cs.
using System.Net;
using System.Text.Json.Nodes;

var port = int.Parse(args[0]);
var service = new CloudService(JsonNode.Parse(File.ReadAllText(args[1])).AsObject());

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"CloudApi listening on http://127.0.0.1:{port}/");

while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => service.HandleAsync(context));
}
