using System.Text.Json;
using MelreNo.Core.Enums;
using MelreNo.Core.Models;
using MelreNo.Service.Services;
using Microsoft.Extensions.Configuration;

namespace MelreNo.Tests;

public class MailTests
{
    /// <summary>
    /// Both Graph endpoints point at the local stub, so tokens and mails never leave the machine.
    /// </summary>
    private static EmailNotificationService Service() => new(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Email:GraphLoginBaseUrl"] = $"http://127.0.0.1:{Servers.Graph.Port}/",
            ["Email:GraphApiBaseUrl"] = $"http://127.0.0.1:{Servers.Graph.Port}"
        }).Build());

    /// <summary>
    /// Success is false, so the notification is an error mail; the SMTP test checks for "FEHLER"
    /// and the message.
    /// </summary>
    private static readonly JobExecution Failed = new() { StartTime = DateTime.UtcNow, DurationMs = 1234, Success = false, Message = "Server weg" };

    /// <summary>
    /// A fresh Guid in the name lets each test find its own mail among everything the shared server
    /// saved.
    /// </summary>
    private static JobDefinition GraphJob(string secret) => new()
    {
        Name = "graph-" + Guid.NewGuid().ToString("N"), EmailEnabled = true, EmailTransport = EmailTransport.Graph,
        EmailGraphTenantId = Servers.GraphTenant, EmailGraphClientId = Servers.GraphClientId, EmailGraphClientSecret = secret,
        EmailSender = "dienst@example.org", EmailRecipient = "admin@example.org"
    };

    [Fact]
    public async Task Smtp_notification_arrives_at_the_server()
    {
        var job = new JobDefinition
        {
            Name = "smtp-" + Guid.NewGuid().ToString("N"), EmailEnabled = true, EmailServer = $"127.0.0.1:{Servers.Smtp.Port}",
            EmailSender = "dienst@example.org", EmailRecipient = "admin@example.org"
        };

        Assert.True((await Service().TestConnectionAsync(job, CancellationToken.None)).Success);
        await Service().NotifyAsync(job, Failed, CancellationToken.None);

        // aiosmtpd's Mailbox handler stores each received message as one file in maildir/new.
        var mail = Directory.GetFiles(Path.Combine(Servers.Smtp.Folder, "maildir", "new"))
            .Select(File.ReadAllText).Single(text => text.Contains(job.Name));
        Assert.Contains("To: admin@example.org", mail);
        Assert.Contains("FEHLER", mail);
        Assert.Contains("Server weg", mail);
    }

    [Fact]
    public async Task Graph_notification_is_sent_with_a_client_credentials_token()
    {
        var job = GraphJob(Servers.GraphSecret);

        Assert.True((await Service().TestConnectionAsync(job, CancellationToken.None)).Success);
        await Service().NotifyAsync(job, Failed, CancellationToken.None);

        // The stub writes one JSON file per send request, holding the sender and the request body;
        // the subject carries the job name.
        var mail = Directory.GetFiles(Servers.Graph.Folder, "*.json")
            .Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement)
            .Single(m => m.GetProperty("request").GetProperty("message").GetProperty("subject").GetString()!.Contains(job.Name));
        Assert.Equal("dienst@example.org", mail.GetProperty("sender").GetString());
        Assert.Equal("admin@example.org", mail.GetProperty("request").GetProperty("message").GetProperty("toRecipients")[0]
            .GetProperty("emailAddress").GetProperty("address").GetString());
    }

    [Fact]
    public async Task Connection_test_reports_a_wrong_secret_or_an_unreachable_server_as_failure()
    {
        // This secret differs from the one the stub was started with, so the token request is
        // refused and the message must carry the 401.
        var wrongSecret = await Service().TestConnectionAsync(GraphJob("falsch"), CancellationToken.None);
        // Nothing listens on port 1, so the connection attempt fails.
        var unreachable = await Service().TestConnectionAsync(new JobDefinition { EmailServer = "127.0.0.1:1" }, CancellationToken.None);

        Assert.False(wrongSecret.Success);
        Assert.Contains("401", wrongSecret.Message);
        Assert.False(unreachable.Success);
        Assert.NotEmpty(unreachable.Message);
    }
}
