/*
 * Tests Emails.Send and the two error reporters against a TCP listener of the test's own, which
 * Send reaches through the MAILSERVERSOCKET environment variable. Each connection is read to its
 * end as one JSON message. The tests check the JSON fields, address handling, reuse of ids for
 * embedded images, refusals before anything is sent, the failure when the connection is reset, and
 * the daily mail limit of ErrorReporting.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using evreLor;
using Newtonsoft.Json.Linq;

// The mail tests point the process-wide MAILSERVERSOCKET setting at their own listener.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>A mail service of the test's own on this machine, which Emails.Send is pointed at.</summary>
sealed class MailListener : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which the constructor then writes into the setting.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);

    public MailListener()
    {
        listener.Start();
        // Each new listener replaces the host:port that the previous one wrote.
        Environment.SetEnvironmentVariable("MAILSERVERSOCKET", $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
    }

    /// <summary>
    /// True only while a connection waits to be accepted; the tests use it to show that nothing was
    /// sent.
    /// </summary>
    public bool Pending => listener.Pending();

    public JObject Receive()
    {
        using TcpClient client = listener.AcceptTcpClient();
        using var reader = new StreamReader(client.GetStream());
        // ReadToEnd only returns once Send has closed its side of the connection.
        return JObject.Parse(reader.ReadToEnd());
    }

    /// <summary>Takes the next connection and drops it, unread, once the message is arriving.</summary>
    public void Drop()
    {
        using TcpClient client = listener.AcceptTcpClient();
        // Waits with no time limit until data arrives, so the drop happens in the middle of the
        // transfer.
        client.Client.Poll(-1, SelectMode.SelectRead);
        // Lingering with a zero timeout makes disposal reset the connection rather than close it
        // normally, so the sender sees an error.
        client.LingerState = new LingerOption(true, 0);
    }

    // The setting keeps naming this now closed local port, so a stray send is refused here.
    public void Dispose() => listener.Stop();
}

public class EmailsTests
{
    [Fact]
    public void Send_DeliversTheMessageAsJsonToTheMailService()
    {
        // A real, empty file, because AttachFile refuses missing files.
        string attachment = Path.GetTempFileName();
        using var mailService = new MailListener();
        string imageId, sameImageId, otherImageId;
        // Receive is called only after Send has returned; until then the connection waits in the
        // listener's backlog.
        using (var mail = new Emails { Subject = "Daily report", HtmlBody = "<p>Hello</p>", SendMethod = enuSendMethod.OnsiteServer })
        {
            mail.AddAddress(enuAddressType.From, "support@company.example", "Support");
            mail.AddAddress(enuAddressType.To, "Someone@Company.example", "Someone");
            mail.AddHeader("X-Job", "42");
            mail.AttachFile(attachment);
            imageId = mail.EmbedImageFile("logo.png");
            // Embedding the same file again gives back the same id, and another file gets a new
            // one; EmbeddedResources keys the ids by file name.
            sameImageId = mail.EmbedImageFile("logo.png");
            otherImageId = mail.EmbedImageFile("banner.png");
            mail.Send();
        }

        JObject sent = mailService.Receive();
        Assert.Equal("Daily report", (string)sent["Subject"]);
        Assert.Equal("<p>Hello</p>", (string)sent["HtmlBody"]);
        Assert.Equal((int)enuSendMethod.OnsiteServer, (int)sent["SendMethod"]);
        // EmailAddresses is an object whose property values are the addresses, each with
        // EmailAddress and AddressType.
        var addresses = sent["EmailAddresses"].Children<JProperty>().Select(a => a.Value).ToList();
        // Addresses arrive lower-cased, and enum values are sent as numbers.
        Assert.Contains(addresses, a => (string)a["EmailAddress"] == "someone@company.example" && (int)a["AddressType"] == (int)enuAddressType.To);
        Assert.Contains(addresses, a => (string)a["EmailAddress"] == "support@company.example" && (int)a["AddressType"] == (int)enuAddressType.From);
        Assert.Equal("42", (string)sent["MessageHeaders"]["X-Job"]);
        Assert.Equal(attachment, (string)sent["FilesToAttach"][0]);
        Assert.Equal(imageId, sameImageId);
        Assert.NotEqual(imageId, otherImageId);
        Assert.Equal(Guid.Parse(imageId), (Guid)sent["EmbeddedResources"]["logo.png"]);
    }

    [Fact]
    public void Send_RequiresSubjectAndABody()
    {
        using var mailService = new MailListener();
        using var noSubject = new Emails { TextBody = "text" };
        // Assert.Throws matches the exact type, so Send throws plain Exception.
        Assert.Throws<Exception>(() => noSubject.Send());
        using var noBody = new Emails { Subject = "Subject" };
        Assert.Throws<Exception>(() => noBody.Send());
        // Neither failed send reached the listener, so the checks come before any connection.
        Assert.False(mailService.Pending);
    }

    [Fact]
    public void Send_FailsWhenTheMailServiceDropsTheConnection()
    {
        using var mailService = new MailListener();
        Task dropped = Task.Run(mailService.Drop);
        // Twenty million characters keep Send writing long enough for the listener to reset the
        // connection partway through.
        using var mail = new Emails { Subject = "Subject", TextBody = new string('x', 20_000_000) };
        Assert.Throws<Exception>(() => mail.Send());
        // Waits until the drop has finished, so the listener is not stopped before it.
        dropped.Wait();
    }

    [Fact]
    public void AddAddress_RefusesEmptyAndKeepsEachAddressOncePerType()
    {
        using var mailService = new MailListener();
        using (var mail = new Emails { Subject = "Subject", TextBody = "text" })
        {
            Assert.Throws<Exception>(() => mail.AddAddress(enuAddressType.To, " "));
            mail.AddAddress(enuAddressType.To, "a@company.example");
            // Once trimmed and lower-cased this repeats the first To address and is kept once; the
            // same address as From is a separate entry, so two addresses are sent.
            mail.AddAddress(enuAddressType.To, " A@Company.example ");
            mail.AddAddress(enuAddressType.From, "a@company.example");
            mail.Send();
        }
        Assert.Equal(2, mailService.Receive()["EmailAddresses"].Count());
    }

    [Fact]
    public void AttachFile_RefusesAMissingFile()
    {
        using var mail = new Emails();
        // A new GUID as the file name, so the file does not exist.
        Assert.Throws<Exception>(() => mail.AttachFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt")));
    }

    [Fact]
    public void IsValidEmail_NeedsADottedHostAndAUser()
    {
        Assert.True(Emails.IsValidEmail("someone@company.example"));
        // A host without a dot is refused.
        Assert.False(Emails.IsValidEmail("someone@localhost"));
        Assert.False(Emails.IsValidEmail(""));
    }

    [Fact]
    public void HumanReadable_ShowsTheDisplayNameWhenThereIsOne()
    {
        Assert.Equal("Someone (someone@company.example)", new EmlAddress { DisplayName = "Someone", EmailAddress = "someone@company.example" }.HumanReadable());
        // Without a display name only the address is shown, without brackets.
        Assert.Equal("someone@company.example", new EmlAddress { EmailAddress = "someone@company.example" }.HumanReadable());
    }
}

public class ErrorReportingTests
{
    [Fact]
    public void ClsErrorReporting_LogsClearsOldLogsAndMailsTheException()
    {
        // The cleanup runs once a day per process, at the first call; the service's tests make calls too,
        // so the test makes the cleanup due again.
        typeof(ClsErrorReporting).GetField("dtNextLogClear", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTimeOffset.Now.AddSeconds(-5));
        // A file that matches the log naming and is old enough for the cleanup to remove it.
        string oldLog = Path.Combine(AppContext.BaseDirectory, "logOld_19990101.txt");
        File.WriteAllText(oldLog, "old");
        File.SetLastWriteTimeUtc(oldLog, DateTime.UtcNow.AddDays(-41));
        string marker = Guid.NewGuid().ToString();

        // The first call after the reset runs the cleanup and writes the marker into a log*.txt
        // file in the base folder.
        ClsErrorReporting.WriteLog(marker);

        Assert.False(File.Exists(oldLog));
        Assert.Contains(Directory.GetFiles(AppContext.BaseDirectory, "log*.txt"), f => File.ReadAllText(f).Contains(marker));

        using var mailService = new MailListener();
        // Both kinds of line break become <br /> in the mailed HTML, and the area name appears
        // too.
        ClsErrorReporting.ErrorEncountered(new InvalidOperationException("Disk\r\nfull\nagain"), "Nightly copy");
        string body = (string)mailService.Receive()["HtmlBody"];
        Assert.Contains("Nightly copy", body);
        Assert.Contains("Disk<br />full<br />again", body);
    }

    [Fact]
    public void ErrorReporting_MailsAtMost15ADayAndLogsEveryError()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        using var mailService = new MailListener();
        using var reporting = new ErrorReporting { LogFilePath = folder, AppName = "UnitTest" };

        reporting.WriteError("first entry");
        // Sixteen errors, cycling through the three ErrorEncountered forms: area with message,
        // area with exception, and exception alone.
        for (int i = 0; i < 16; i++)
        {
            if (i % 3 == 0) reporting.ErrorEncountered("Area" + i, "message " + i);
            else if (i % 3 == 1) reporting.ErrorEncountered("Area" + i, new Exception("exception " + i));
            else reporting.ErrorEncountered(new Exception("exception " + i));
        }

        // Fifteen mails arrive and a sixteenth never does, yet the log holds every error.
        var bodies = Enumerable.Range(0, 15).Select(_ => (string)mailService.Receive()["HtmlBody"]).ToList();
        Assert.False(mailService.Pending);
        Assert.Contains("Area0", bodies[0]);
        Assert.Contains("message 0", bodies[0]);
        Assert.Contains("exception 1", bodies[1]);
        // With no area given, the mail names the calling class and method.
        Assert.Contains(nameof(ErrorReportingTests) + "." + nameof(ErrorReporting_MailsAtMost15ADayAndLogsEveryError), bodies[2]);

        string log = File.ReadAllText(reporting.ErrorLogFileName);
        Assert.EndsWith(" - ERRORS.txt", reporting.ErrorLogFileName);
        Assert.Contains("first entry", log);
        Assert.Contains("exception 14", log);
        Assert.Contains("message 15", log);
    }
}
