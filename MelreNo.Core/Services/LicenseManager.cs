using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MelreNo.Core.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;

namespace MelreNo.Core.Services;

/// <summary>
/// Finds license.dat and checks it against the embedded public key. A missing or blank file counts
/// as no licence, not as an error.
/// </summary>
public class LicenseManager
{
    private const string LicenseFileName = "license.dat";

    // Öffentlicher RSA-Schlüssel (PEM) zur Prüfung der signierten Lizenzen.
    private const string PUBLIC_KEY_PEM = @"-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvHjMYGMLBKO9n46Xl2/L
LTq/d2nYUWDs1qABVQxewxv4MFUB2MVBtJRz4Xs/Ft6YKpcsFGbX2OfCZmHY+qz4
kdPBzXZSJbg6YFHEZ5x7P63VYBwRzmS74uGUyTcgHFl4kRzvAGtjHsIlZBj6CbkR
wr2LCGqCKq7Ga8MBG7uIPDfI3aPlTZlM7wFdclOWaHwYdAIHKMfFxF3hPOrFb6ZG
8uWIEdOesMF94fP/bRQfIgTdSEk3oGSN1Fl3me/Oq5fwE04ugCjIMlBxouxVGyZT
7B/9Gqsrezvf4LlLVk7H3cIKGOuzn0mKGLB/8cGwdL8pfPtVud+NL3I6TZZcNVXp
cQIDAQAB
-----END PUBLIC KEY-----";

    private readonly string _licensePath;
    private readonly ILogger<LicenseManager> _logger;

    public LicenseManager(ILogger<LicenseManager> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Lizenzverzeichnis aus der PathConfiguration, sonst das Anwendungsverzeichnis.
        var paths = PathConfiguration.Create();
        var directory = string.IsNullOrWhiteSpace(paths.LicenseDirectory)
            ? AppContext.BaseDirectory
            : paths.LicenseDirectory;

        // CreateDirectory does nothing if the folder already exists, so this runs on every start.
        Directory.CreateDirectory(directory);
        _licensePath = Path.Combine(directory, LicenseFileName);
    }

    public string LicensePath => _licensePath;

    /// <summary>Liest die Lizenzzeichenkette aus der Datei (oder gibt <c>null</c> zurück, wenn keine vorliegt).</summary>
    public string? LoadLicense()
    {
        if (!File.Exists(_licensePath))
        {
            return null;
        }

        // Trim removes surrounding whitespace such as a trailing newline, which would otherwise
        // end up in the signature field and break Base64 decoding.
        return File.ReadAllText(_licensePath).Trim();
    }

    /// <summary>true, wenn eine Lizenzzeichenkette vorliegt UND signaturgeprüft gültig ist.</summary>
    public bool HasValidLicense()
    {
        var license = LoadLicense();
        if (string.IsNullOrWhiteSpace(license))
        {
            return false;
        }
        return ValidateLicenseString(license, out _, out _);
    }

    /// <summary>
    /// Prüft eine Lizenzzeichenkette der Form "machineId|yyyy-MM-dd|signatur", wahlweise als Base64(UTF8(...)).
    /// Setzt machineId und Ablaufdatum aus der erkannten Lizenz, liefert nur bei gültiger
    /// RSA-SHA256-Signatur, zeitlich gültiger (nicht abgelaufener) Lizenz UND passender Maschinen-ID true.
    /// Die Prüfung verwendet ausschließlich den eingebetteten öffentlichen Schlüssel.
    /// </summary>
    public bool ValidateLicenseString(string license, out string machineId, out DateTime expiry)
    {
        machineId = string.Empty;
        expiry = DateTime.MinValue;

        if (string.IsNullOrWhiteSpace(license))
        {
            return false;
        }

        string payload = license;

        // Versuche zuerst, die Zeichenkette als Base64(UTF8(...)) zu entschlüsseln;
        // gelingt das nicht, wird sie unverändert verwendet.
        try
        {
            // A plain "id|date|sig" string fails here because '|' is not a Base64 character, so it
            // falls through unchanged. Decoded text without '|' is also discarded.
            var raw = Convert.FromBase64String(license);
            string content = Encoding.UTF8.GetString(raw);
            if (content.Contains('|'))
                payload = content;      // pro-Feld-Format: "<machineId>|<datum>|<signatur>"
        }
        catch { }
        var parts = payload.Split('|');

        // Vier Teile: Lizenz für ein anderes Produkt.
        if (parts.Length == 4)
        {
            Log.Warning($"Die Lizenz gilt für das Produkt '{parts[0]}', nicht für MelreNo Professional.");
            return false;
        }
        if (parts.Length != 3)
        {
            return false;
        }

        machineId = parts[0];
        if (!DateTime.TryParse(parts[1], out expiry))
        {
            return false;
        }
        
        string signatureBase64 = parts[2];
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(signatureBase64);
        }
        catch
        {
            return false;
        }

        // Only the dates are compared, so a licence stays valid until the end of its expiry day in
        // UTC.
        if (DateTime.UtcNow.Date > expiry.Date)
        {
            Log.Information($"Lizenz abgelaufen am {expiry:yyyy-MM-dd}");
            return false;
        }

        Log.Information($"Lizenz gültig bis {expiry:yyyy-MM-dd}");

        // Machine names are compared case-insensitively, so "pc01" in the licence matches a
        // computer named "PC01".
        if (!string.Equals(Environment.MachineName, machineId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        
        // Signierte Daten: '<machineId>|<yyyy-MM-dd>'
        byte[] data = Encoding.UTF8.GetBytes($"{machineId}|{expiry:yyyy-MM-dd}");

        try // Signaturprüfung mit dem in Software fest eingebetteten öffentlichen Schlüssel.
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PUBLIC_KEY_PEM.ToCharArray());
            // Import or verification exceptions fall into the catch, so a malformed signature
            // yields false instead of an exception.
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Prüft die Lizenz und wirft eine <see cref="InvalidOperationException"/>,
    /// wenn sie fehlt, ungültig ist oder abgelaufen ist.
    /// </summary>
    public void EnsureValidLicense()
    {
        // Throws so that startup stops when there is no usable licence.
        if (!HasValidLicense())
        {
            throw new InvalidOperationException(
                "Lizenzprüfung fehlgeschlagen - Start abgebrochen");
        }
    }
}
