// Stand-in for the Lanverel app's MCP endpoint, the connected app ("lanverel") whose mailbox MileVan's goal email tools
// (goal_email.watch) and the desktop app's email watcher read through the tool message_watch.wait. It serves MCP over
// streamable HTTP at /mcp on loopback and reads its mailbox from a folder: one JSON file a received message
// (accountId, messageId, sender, receivedAtUtc, and optionally subject and threadKey). See README "Stand-ins".
using Lanverel.Stub;

var listen = "http://127.0.0.1:11600";
var mailbox = Path.Combine(Directory.GetCurrentDirectory(), "mailbox");
var profile = "default";
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--listen") listen = args[i + 1];
    if (args[i] == "--mailbox") mailbox = Path.GetFullPath(args[i + 1]);
    if (args[i] == "--profile") profile = args[i + 1];
}
if (!Uri.TryCreate(listen, UriKind.Absolute, out var address) || !address.IsLoopback)
{
    Console.Error.WriteLine($"--listen must be a loopback http address, not '{listen}'.");
    return 2;
}

var app = StubServer.Build(address, new Mailbox(mailbox, profile));
Console.WriteLine($"Lanverel stand-in serving MCP at {address.GetLeftPart(UriPartial.Authority)}/mcp, mailbox {mailbox}, profile {profile}");
await app.RunAsync();
return 0;
