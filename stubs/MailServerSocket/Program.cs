// Stand-in for the mail service that evreLor.Emails.Send writes to; the real service can't be had
// here. It listens on the host and port given, reads each connection's JSON to its end, writes it
// as one file into the outbox folder and prints one line with the subject and the recipients.
// Nothing is mailed. Usage: MailServerSocket <host> <port> <outbox folder>
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

if (args.Length != 3)
{
    Console.Error.WriteLine("Usage: MailServerSocket <host> <port> <outbox folder>");
    return 2;
}

Directory.CreateDirectory(args[2]);
var listener = new TcpListener(IPAddress.Parse(args[0]), int.Parse(args[1]));
listener.Start();
Console.WriteLine($"MailServerSocket listening on {listener.LocalEndpoint}, outbox {Path.GetFullPath(args[2])}");

while (true)
{
    using TcpClient client = listener.AcceptTcpClient();
    using var received = new MemoryStream();
    client.GetStream().CopyTo(received);
    byte[] mail = received.ToArray();
    try
    {
        using JsonDocument message = JsonDocument.Parse(mail);
        string file = Path.Combine(args[2], $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.json");
        File.WriteAllBytes(file, mail);
        // AddressType 0 is the sender (From); every other address receives the message.
        var recipients = message.RootElement.GetProperty("EmailAddresses").EnumerateObject()
            .Where(a => a.Value.GetProperty("AddressType").GetInt32() != 0)
            .Select(a => a.Value.GetProperty("EmailAddress").GetString());
        Console.WriteLine($"{message.RootElement.GetProperty("Subject").GetString()} -> {string.Join(", ", recipients)}");
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine($"Refused a message that is not a mail: {ex.Message}");
    }
}
