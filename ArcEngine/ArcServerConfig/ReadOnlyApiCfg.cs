/*
 * Holds the read-only JSON API settings that are edited in a property grid and serialized to XML,
 * and turns them into ApiSettings at startup. The two token properties take plain hex tokens but
 * keep only DPAPI-protected Base64 in the serialized Protected* properties, and they show a
 * placeholder instead of the secret. Snapshot returns null when the API is disabled. Otherwise it
 * checks the address, port and HTTPS rule, decrypts both tokens with the same entropy strings used
 * to protect them, and builds the base URL.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Security.Cryptography;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using ArcEngine.Api;

// ReSharper disable once CheckNamespace
namespace ArcEngine.ArcServerConfig;

/// <summary>
/// Disabled-by-default read-only JSON API configuration.
/// </summary>
[TypeConverter(typeof(ExpandableObjectConverter))]
public sealed class ReadOnlyApiCfg
{
    [Description("Enable the per-instance read-only JSON API. Loopback is the safe default; non-loopback access requires HTTPS, an HTTP.sys certificate binding and a configured token.")]
    public bool Enabled { get; set; }
    [DisplayName("Use HTTPS"), Description("Serve the API over HTTPS. Required for every non-loopback address; certificate binding is administered separately with HTTP.sys.")]
    public bool UseHttps { get; set; }
    [Description("An explicit local IP address. Wildcards and hostnames are rejected. Non-loopback requires HTTPS and an operator-provisioned HTTP.sys certificate binding.")]
    public string Address { get; set; } = "127.0.0.1";
    [Description("Unique API port for this instance. Default 3994 was unassigned by IANA on October 13, 2026.")]
    public int Port { get; set; } = 3994;
    /// <summary>
    /// Serialized form of the read-only token: Base64 of DPAPI ciphertext for the current Windows
    /// account, hidden from the grid and written only through ReadOnlyToken.
    /// </summary>
    [Browsable(false)] public string? ProtectedToken { get; set; }
    [Browsable(false)] public string? ProtectedDiagnosticsToken { get; set; }
    [XmlIgnore, PasswordPropertyText(true), DisplayName("Diagnostics token"),
     Description("Optional separate 64-character hexadecimal sysop token for read-only diagnostics. Blank disables diagnostics.")]
    public string DiagnosticsToken
    {
        // The getter never returns the secret, only an empty string or the "(configured)"
        // placeholder.
        get => string.IsNullOrEmpty(ProtectedDiagnosticsToken) ? "" : "(configured)";
        set
        {
            // Writing back the displayed placeholder leaves the stored token unchanged, so a grid
            // round trip keeps it; an empty value clears it, which turns diagnostics off in
            // Snapshot.
            if (value == "(configured)")
                return;
            if (string.IsNullOrEmpty(value))
            {
                ProtectedDiagnosticsToken = null;
                return;
            }
            if (!Regex.IsMatch(value, @"\A[0-9A-Fa-f]{64}\z"))
                throw new ArgumentException("Use a random 64-character hexadecimal diagnostics token.");
            // This entropy string must equal the one Snapshot passes to Unprotect, otherwise
            // existing tokens can no longer be decrypted.
            ProtectedDiagnosticsToken = Convert.ToBase64String(ProtectedData.Protect(Encoding.ASCII.GetBytes(value), Encoding.ASCII.GetBytes("ARC6.6 diagnostics API v1"), DataProtectionScope.CurrentUser));
        }
    }
    [XmlIgnore, PasswordPropertyText(true), DisplayName("Read-only token"), Description("Paste a cryptographically random 64-character hexadecimal token. Stored with Windows DPAPI for this Windows account; never share with browsers. Use the editor to generate or explicitly rotate a token. Blank clears it.")]
    public string ReadOnlyToken
    {
        get => string.IsNullOrEmpty(ProtectedToken) ? "" : "(configured)";
        set
        {
            // As with the diagnostics token, the placeholder is ignored so that redisplaying and
            // saving does not erase the secret.
            if (value == "(configured)")
                return;
            if (string.IsNullOrEmpty(value))
            {
                ProtectedToken = null;
                return;
            }
            if (!Regex.IsMatch(value, @"\A[0-9A-Fa-f]{64}\z"))
                throw new ArgumentException("Use a random 64-character hexadecimal token.");
            // The token is protected for the current user only, so a configuration copied to
            // another Windows account fails in Snapshot and needs a new token.
            ProtectedToken = Convert.ToBase64String(ProtectedData.Protect(Encoding.ASCII.GetBytes(value), Encoding.ASCII.GetBytes("ARC6.6 read-only API v1"), DataProtectionScope.CurrentUser));
        }
    }
    public static string GenerateToken()
    {
        // 32 random bytes become 64 lowercase hex digits once BitConverter's hyphens are removed,
        // which matches the setters' pattern; the buffer is zeroed in finally even if generation
        // fails.
        var bytes = new byte[32];
        try
        {
            using var generator = RandomNumberGenerator.Create();
            generator.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
        finally { Array.Clear(bytes, 0, bytes.Length); }
    }
    internal ApiSettings? Snapshot()
    {
        if (!Enabled)
            return null;
        if (!IPAddress.TryParse(Address, out var ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) || ip.Equals(IPAddress.Broadcast) || ip.IsIPv6Multicast || ip.ScopeIdOrZero() != 0 || ip.IsIPv4MappedToIPv6 || (ip.AddressFamily == AddressFamily.InterNetwork && ip.GetAddressBytes()[0] >= 224))
            throw new ArgumentException("API requires an explicit unicast local IP address.");
        if (Port is < 1024 or > 65535)
            throw new ArgumentException("API port must be between 1024 and 65535.");
        if (!IPAddress.IsLoopback(ip) && !UseHttps)
            throw new ArgumentException("Non-loopback API binding requires HTTPS.");
        string token;
        try
        {
            // A missing or overlong stored token raises the same exception as a failed decryption,
            // so every problem in this block ends in the single message of the catch below.
            if (string.IsNullOrEmpty(ProtectedToken) || ProtectedToken.Length > 2048)
                throw new CryptographicException();
            token = Encoding.ASCII.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedToken)!, Encoding.ASCII.GetBytes("ARC6.6 read-only API v1"), DataProtectionScope.CurrentUser));
        }
        catch { throw new ArgumentException("API token unavailable for this Windows account; configure a new token."); }
        // Successful decryption does not prove the content, so the plaintext must still be exactly
        // 64 hex digits.
        if (!Regex.IsMatch(token, @"\A[0-9A-Fa-f]{64}\z"))
            throw new ArgumentException("API token is invalid.");
        string? diagnosticsToken = null;
        // The diagnostics token is optional. Bad Base64, a DPAPI failure, more than 2048 stored
        // characters, a non-hex value, or a value equal to the read-only token ignoring case all
        // leave it null instead of failing.
        if (!string.IsNullOrEmpty(ProtectedDiagnosticsToken))
        {
            try
            {
                if (ProtectedDiagnosticsToken!.Length <= 2048)
                    diagnosticsToken = Encoding.ASCII.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedDiagnosticsToken), Encoding.ASCII.GetBytes("ARC6.6 diagnostics API v1"), DataProtectionScope.CurrentUser));
            }
            catch (FormatException) { }
            catch (CryptographicException) { }
            if (diagnosticsToken != null && (!Regex.IsMatch(diagnosticsToken, @"\A[0-9A-Fa-f]{64}\z") || string.Equals(token, diagnosticsToken, StringComparison.OrdinalIgnoreCase)))
                diagnosticsToken = null;
        }
        // IPv6 hosts are bracketed in the URL, so ::1 becomes [::1] before the port is appended.
        var host = ip.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{ip}]" : ip.ToString();
        return new ApiSettings($"{(UseHttps ? "https" : "http")}://{host}:{Port.ToString(CultureInfo.InvariantCulture)}/api/v1/", token, diagnosticsToken);
    }
    /// <summary><inheritdoc /></summary>
    public override string ToString()
    {
        return Enabled ? "Enabled" : "Disabled";
    }
}

internal static class ApiAddressExtensions
{
    /// <summary>
    /// Reading ScopeId on an IPv4 address throws, so IPv4 addresses report 0 and pass the scope
    /// check in Snapshot.
    /// </summary>
    internal static long ScopeIdOrZero(this IPAddress ip) => ip.AddressFamily == AddressFamily.InterNetworkV6 ? ip.ScopeId : 0;
}
