using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Agent;

/// <summary>A release on offer: its version, where to download it and its signature (base64).</summary>
public record UpdateOffer(string Version, string Url, string Signature);

/// <summary>Where releases come from.</summary>
public interface IUpdateSource
{
    /// <summary>The newest release for the architecture and package kind; null when there is none.</summary>
    Task<UpdateOffer?> LatestAsync(string architecture, string package, CancellationToken cancellationToken);

    Task DownloadAsync(UpdateOffer offer, string file, CancellationToken cancellationToken);
}

/// <summary>
/// The hub's update API: GET api/updates/latest answers the newest release (204 when there is none), and the offer's url,
/// relative to the hub, serves the file. Every request carries the server's API key.
/// </summary>
public class HubUpdateSource(HttpClient http, MonitorSettings settings) : IUpdateSource
{
    public async Task<UpdateOffer?> LatestAsync(string architecture, string package, CancellationToken cancellationToken)
    {
        using var response = await http.SendAsync(
            Request($"api/updates/latest?architecture={Uri.EscapeDataString(architecture)}&package={Uri.EscapeDataString(package)}"),
            cancellationToken);
        if (response.StatusCode == HttpStatusCode.NoContent)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<UpdateOffer>(cancellationToken);
    }

    public async Task DownloadAsync(UpdateOffer offer, string file, CancellationToken cancellationToken)
    {
        using var response = await http.SendAsync(Request(offer.Url), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var target = File.Create(file);
        await response.Content.CopyToAsync(target, cancellationToken);
    }

    private HttpRequestMessage Request(string path)
    {
        // The hub's own path, if it has one, stays in front of the API's.
        var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(settings.HubUrl.TrimEnd('/') + "/"), path.TrimStart('/')));
        request.Headers.Add("X-Api-Key", settings.ApiKey);
        return request;
    }
}

/// <summary>ECDSA P-256 signatures over the SHA-256 of a release file, in DER form.</summary>
public static class ReleaseSignature
{
    /// <summary>The key releases are checked against (DER SubjectPublicKeyInfo); null when none is configured.</summary>
    public static byte[]? PublicKeyFor(MonitorSettings settings) =>
        string.IsNullOrWhiteSpace(settings.UpdatePublicKey) ? null : Convert.FromBase64String(settings.UpdatePublicKey);

    public static bool Verify(string file, string signature, byte[] publicKey)
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(publicKey, out _);
        using var stream = File.OpenRead(file);
        try
        {
            return key.VerifyData(stream, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

public static class UpdateCheck
{
    /// <summary>
    /// The newest release when it is newer than this build and has not failed here, downloaded into a folder of its own under
    /// the work directory and checked against the release key; null otherwise.
    /// </summary>
    public static async Task<(UpdateOffer Offer, string File)?> FetchAsync(IUpdateSource source, UpdateState state, byte[] publicKey,
        string architecture, string package, ILogger logger, CancellationToken cancellationToken)
    {
        var offer = await source.LatestAsync(architecture, package, cancellationToken);
        if (offer is null)
            return null;
        state.WriteLatestVersion(offer.Version);
        if (!AgentInfo.IsNewer(offer.Version, AgentInfo.Version) || state.HasFailed(offer.Version))
            return null;

        var folder = Directory.CreateDirectory(Path.Combine(state.WorkDirectory, "download-" + Guid.NewGuid().ToString("N"))).FullName;
        var file = Path.Combine(folder, "linuxmonitor." + package);
        var verified = false;
        try
        {
            await source.DownloadAsync(offer, file, cancellationToken);
            verified = ReleaseSignature.Verify(file, offer.Signature, publicKey);
        }
        finally
        {
            // The caller deletes the folder of a release it takes; any other is deleted here.
            if (!verified)
                Directory.Delete(folder, recursive: true);
        }
        if (verified)
            return (offer, file);
        logger.LogError("linuxmonitor {Version} does not match its signature: not installing it", offer.Version);
        return null;
    }
}
