using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MelreNo.Core.Utils;

/// <summary>
/// Verschlüsselt vertrauliche Felder (Passwörter, Client-Secret) für die config.json.
///
/// Schlüssel (seit 1.1.0): DPAPI mit <b>LocalMachine</b>-Geltungsbereich. Der Task läuft als SYSTEM, die UI
/// unter dem Konto des Bedieners. Da beide Prozesse dann denselben Schlüssel benutzen, kann der Task das mit
/// der UI verschlüsselte FTP-/SMTP-/Graph-Passwort entschlüsseln. <i>Vorher</i> galt CurrentUser-Scope; ein
/// solcher Blob kann nur unter demselben Windows-Konto entschlüsselt werden. Das ist ein willentlich
/// gelockerter Sicherheits-Trade-off: jedes Konto am selben Rechner kann den Wert entschlüsseln.
///
/// Abwärtskompatibilität: ein Blob ohne <c>lm:</c>-Präfix wird von <see cref="UnprotectString"/> unter
/// CurrentUser entschlüsselt; <see cref="UpgradeToMachineScope"/> schlüsselt ihn auf LocalMachine um.
/// Schlägt die Entschlüsselung fehl, wird eine <see cref="CryptographicException"/> geworfen (der Blob wird
/// nicht als Klartext weitergegeben). Ein Wert, der kein DPAPI-Blob ist, gilt als Klartext aus einer alten
/// config.json und wird unverändert zurückgegeben.
///
/// Speichermuster für externe Aufrufer:
/// <code>
/// settings.TransferPassword = CryptoHelper.ProtectString(vm.TransferPassword);  // speichern
/// vm.TransferPassword       = CryptoHelper.UnprotectString(settings.TransferPassword); // laden
/// </code>
/// </summary>
public static class CryptoHelper
{
    // gilt nur für <see cref="ProtectString"/>; der Unprotect-Pfad toleriert auch CurrentUser-Blobs
    private const string MachinePrefix = "lm:";

    /// <summary>
    /// Verschlüsselt <paramref name="plain"/> mit <b>LocalMachine</b> <see cref="DataProtectionScope"/>; der String
    /// wird mit dem <c>lm:</c>-Kennzeichen-Präfix versehen, damit der Unprotect-Pfad einen
    /// LocalMachine-Blob von einem CurrentUser-Blob anhand des Strings allein unterscheiden kann.
    /// </summary>
    public static string ProtectString(string plain)
    {
        // Null and empty both become an empty string with no prefix, and UnprotectString maps them
        // straight back to empty.
        if (string.IsNullOrEmpty(plain)) return string.Empty;

        // Both directions use UTF-8 and no extra entropy, so they must stay matched.
        byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.LocalMachine);
        return MachinePrefix + Convert.ToBase64String(cipher);
    }

    /// <summary>
    /// Entschlüsselt einen mit <see cref="ProtectString"/> (LocalMachine) oder einer älteren Version
    /// (CurrentUser) gespeicherten Wert; ein Wert, der kein DPAPI-Blob ist, wird unverändert zurückgegeben.
    /// </summary>
    /// <exception cref="CryptographicException">
    /// Das Geheimnis ist nicht entschlüsselbar: ein LocalMachine-Blob von einem anderen Rechner, oder ein
    /// CurrentUser-Blob unter einem anderen Windows-Konto. Klartext wird nicht weitergegeben.
    /// </exception>
    public static string UnprotectString(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return string.Empty;

        // The comparison is ordinal and case-sensitive, so "LM:" is not treated as the prefix.
        bool local = stored.StartsWith(MachinePrefix, StringComparison.Ordinal);
        // ein Wert, der nicht mit dem DPAPI-Kopf beginnt, ist Klartext aus einer alten config.json
        // und wird wörtlich durchgereicht (kein Fehler nötig)
        byte[] blob;

        if (local)
        {
            blob = TryDecodeBlob(stored[MachinePrefix.Length..]);
            // A prefixed value whose remainder is not a DPAPI blob comes back whole, prefix
            // included, so a plain-text password that starts with "lm:" still passes through
            // unchanged.
            if (blob == null) return stored;
        }
        else if (TryDecodeBlob(stored) is { } altBlob)
        {
            blob = altBlob;
        }
        else
        {
            return stored;
        }

        try
        {
            // The scope comes only from the prefix. No prefix always means the CurrentUser scope
            // from older values, since the blob bytes carry no scope.
            var scope = local ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, null, scope));
        }
        catch (CryptographicException e)
        {
            // The original exception is kept as the inner exception. The message names the calling
            // account only in the CurrentUser case, because there the account decides success.
            throw new CryptographicException(
                local
                    ? "Gespeichertes Passwort kann nicht entschlüsselt werden: es wurde auf einem anderen Rechner gespeichert. Bitte im Job-Editor neu eingeben."
                    : "Gespeichertes Passwort kann unter dem Windows-Konto " +
                      $"'{Environment.UserDomainName}\\{Environment.UserName}' nicht entschlüsselt werden: " +
                      "es ist noch an das Benutzerkonto gebunden, unter dem es eingegeben wurde. Die UI einmal unter " +
                      "diesem Konto starten (schlüsselt um) oder das Passwort im Job-Editor neu eingeben.",
                e);
        }
    }

    /// <summary>
    /// Schlüsselt einen noch unter CurrentUser verschlüsselten Blob auf LocalMachine um (Migration ohne
    /// Passwort-Neueingabe). Gibt <c>true</c> nur zurück, wenn tatsächlich umgeschlüsselt wurde; leere Werte,
    /// bereits unter LocalMachine verschlüsselte Werte, Klartext und nicht entschlüsselbare Blobs bleiben
    /// unverändert (<paramref name="upgraded"/> bleibt <paramref name="stored"/>).
    /// </summary>
    public static bool UpgradeToMachineScope(string stored, out string upgraded)
    {
        upgraded = stored;
        if (string.IsNullOrEmpty(stored) || stored.StartsWith(MachinePrefix, StringComparison.Ordinal))
            return false;

        // ist das ein DPAPI-Blob (echtes Kennzeichen, nicht irgendein Klartext) und kann er unter diesem
        // Konto entschlüsselt werden, schlüssele auf LocalMachine um. Das erhält die Abwärtskompatibilität
        // für eine config.json aus einem älteren Build, ohne dass ein Passwort neu eingegeben werden muss
        if (TryDecodeBlob(stored) == null) return false; // kein DPAPI-Blob — Klartext unverändert lassen
        try
        {
            // Unprefixed input is decrypted under CurrentUser and re-encrypted with the prefix. If
            // the decrypted value is empty, the result is an empty string and the method still
            // returns true.
            upgraded = ProtectString(UnprotectString(stored));
            return true;
        }
        catch (CryptographicException)
        {
            // A blob from another account stays as it is, because upgraded was already set to
            // stored before the try.
            return false;
        }
    }

    // dekodiert Base64 und liefert die Bytes nur, wenn sie mit dem DPAPI-Kopf beginnen; sonst null
    private static byte[] TryDecodeBlob(string base64)
    {
        try
        {
            byte[] decoded = Convert.FromBase64String(base64);
            // The length must be strictly greater than the header, so a value that is exactly the
            // header counts as plain text. A plain-text password that happens to be valid Base64
            // but lacks the header is also passed through.
            return decoded.Length > DpapiHeader.Length && decoded.Take(DpapiHeader.Length).SequenceEqual(DpapiHeader)
                ? decoded
                : null;
        }
        catch (FormatException)
        {
            return null; // keine Base64-Zeichenkette → kein DPAPI-Blob
        }
    }

    // Anfang jedes DPAPI-Blobs (Version 1 und GUID des DPAPI-Providers), gleich für CurrentUser und
    // LocalMachine; der Scope lässt sich daran nicht ablesen
    private static readonly byte[] DpapiHeader =
        [1, 0, 0, 0, 208, 140, 157, 223, 1, 21, 209, 17, 140, 122, 0, 192, 79, 194, 151, 235];
}
