using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using MailKit.Net.Smtp;
using MailKit.Security;
using MelreNo.Core.Enums;
using MelreNo.Core.Interfaces;
using MelreNo.Core.Models;
using MelreNo.Core.Utils;
using Microsoft.Extensions.Configuration;
using MimeKit;
using Serilog;

namespace MelreNo.Service.Services;

/// <summary>
/// Mails the result of a run over SMTP (MailKit) or Microsoft Graph. The sign-in and Graph base
/// addresses come from configuration (Email:GraphLoginBaseUrl, Email:GraphApiBaseUrl), with the
/// public ones as defaults.
/// </summary>
public class EmailNotificationService : IJobNotificationService
{
    private const string GraphScope = "https://graph.microsoft.com/.default";
    /// <summary>
    /// A single shared HttpClient serves every token and sendMail call, each limited to 30 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly string _loginBaseUrl;
    private readonly string _graphBaseUrl;

    public EmailNotificationService(IConfiguration configuration)
    {
        // Trailing slashes are trimmed because the paths are appended with '/'.
        _loginBaseUrl = (configuration["Email:GraphLoginBaseUrl"] ?? "https://login.microsoftonline.com").TrimEnd('/');
        _graphBaseUrl = (configuration["Email:GraphApiBaseUrl"] ?? "https://graph.microsoft.com").TrimEnd('/');
    }

    /// <summary>
    /// Never throws: any failure is logged and returned as an unsuccessful result with the
    /// exception message.
    /// </summary>
    public async Task<NotificationTestResult> TestConnectionAsync(JobDefinition job, CancellationToken cancellationToken)
    {
        try
        {
            if (job.EmailTransport == EmailTransport.Graph)
            {
                // The Graph test only signs in; no mail is sent.
                await GetGraphTokenAsync(job, cancellationToken);
                return new NotificationTestResult(true, "Anmeldung bei Microsoft Graph erfolgreich");
            }

            // The SMTP test connects and, when a username is set, authenticates, then disconnects
            // without sending.
            using var client = await ConnectSmtpAsync(job, cancellationToken);
            await client.DisconnectAsync(true, cancellationToken);
            return new NotificationTestResult(true, $"SMTP-Verbindung zu {job.EmailServer} erfolgreich");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "E-Mail-Verbindungstest für Job {JobName} fehlgeschlagen", job.Name);
            return new NotificationTestResult(false, ex.Message);
        }
    }

    public async Task NotifyAsync(JobDefinition job, JobExecution execution, CancellationToken cancellationToken)
    {
        var status = execution.Success ? "OK" : "FEHLER";
        var subject = $"MelreNo: Job '{job.Name}' {status}";
        // SpecifyKind makes ToLocalTime treat the stored value as UTC even when its Kind is
        // Unspecified.
        var body =
            $"Job: {job.Name}\n" +
            $"Status: {status}\n" +
            $"Start: {DateTime.SpecifyKind(execution.StartTime, DateTimeKind.Utc).ToLocalTime():dd.MM.yyyy HH:mm:ss}\n" +
            $"Dauer: {execution.DurationMs} ms\n" +
            $"Meldung: {execution.Message}\n";

        // Unlike TestConnectionAsync, failures here propagate; JobRunner logs them.
        if (job.EmailTransport == EmailTransport.Graph)
        {
            // A new token is fetched for every mail; none is cached.
            var token = await GetGraphTokenAsync(job, cancellationToken);
            var mail = new
            {
                message = new
                {
                    subject,
                    body = new { contentType = "Text", content = body },
                    toRecipients = new[] { new { emailAddress = new { address = job.EmailRecipient } } }
                },
                saveToSentItems = false
            };

            // The mail is sent as the user EmailSender, escaped into the path.
            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"{_graphBaseUrl}/v1.0/users/{Uri.EscapeDataString(job.EmailSender)}/sendMail")
            {
                Content = new StringContent(JsonSerializer.Serialize(mail), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Http.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, "Graph sendMail", cancellationToken);
        }
        else
        {
            var message = new MimeMessage();
            // Parse throws on an invalid address, before any connection is made.
            message.From.Add(MailboxAddress.Parse(job.EmailSender));
            message.To.Add(MailboxAddress.Parse(job.EmailRecipient));
            message.Subject = subject;
            message.Body = new TextPart("plain") { Text = body };

            using var client = await ConnectSmtpAsync(job, cancellationToken);
            await client.SendAsync(message, cancellationToken);
            await client.DisconnectAsync(true, cancellationToken);
        }

        Log.Information("E-Mail für Job {JobName} an {Recipient} gesendet", job.Name, job.EmailRecipient);
    }

    /// <summary>EmailServer is "host" or "host:port"; the port defaults to 25.</summary>
    private static async Task<SmtpClient> ConnectSmtpAsync(JobDefinition job, CancellationToken cancellationToken)
    {
        // "host:587" gives port 587; a bare host gets 25. colon > 0 ignores a leading colon, and a
        // suffix that is not a number leaves the whole string as the host.
        var server = job.EmailServer.Trim();
        var port = 25;
        var colon = server.LastIndexOf(':');
        if (colon > 0 && int.TryParse(server[(colon + 1)..], out var parsed))
        {
            port = parsed;
            server = server[..colon];
        }

        var client = new SmtpClient();
        try
        {
            if (job.EmailAcceptAnyCertificate)
                client.ServerCertificateValidationCallback = (_, _, _, _) => true;

            // EmailUseTls means STARTTLS after a plain connect; without it there is no encryption.
            await client.ConnectAsync(server, port,
                job.EmailUseTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None, cancellationToken);

            // Without a username no authentication is attempted.
            if (!string.IsNullOrWhiteSpace(job.EmailUsername))
                await client.AuthenticateAsync(job.EmailUsername,
                    CryptoHelper.UnprotectString(job.EmailPassword), cancellationToken);

            return client;
        }
        catch
        {
            // On failure the client is disposed here, since the caller never receives it.
            client.Dispose();
            throw;
        }
    }

    /// <summary>A client-credentials token from the Microsoft identity platform.</summary>
    private async Task<string> GetGraphTokenAsync(JobDefinition job, CancellationToken cancellationToken)
    {
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = job.EmailGraphClientId.Trim(),
            ["client_secret"] = CryptoHelper.UnprotectString(job.EmailGraphClientSecret),
            ["scope"] = GraphScope,
            ["grant_type"] = "client_credentials"
        });

        // The tenant id is trimmed and escaped into the token path.
        using var response = await Http.PostAsync(
            $"{_loginBaseUrl}/{Uri.EscapeDataString(job.EmailGraphTenantId.Trim())}/oauth2/v2.0/token",
            form, cancellationToken);
        await EnsureSuccessAsync(response, "Graph-Anmeldung", cancellationToken);

        // A missing access_token property throws KeyNotFoundException; a JSON null throws the
        // InvalidOperationException below.
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        return json.RootElement.GetProperty("access_token").GetString()
               ?? throw new InvalidOperationException("Graph-Anmeldung: kein access_token erhalten");
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string step, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            // The response body is put into the exception message, so it reaches the log and the
            // execution record.
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidOperationException($"{step} fehlgeschlagen ({(int)response.StatusCode}): {text}");
        }
    }
}
