/*
 * Checks a server for newer licenses and writes chosen ones to the device. ObtainNewLicenses first
 * compares the local backend version with a required version read from the server. It then builds
 * one or two lookup addresses from the current license's serial number and FPGA ID, downloads and
 * parses each license found, and keeps those newer than the current license and not expired.
 * UpdateLicenses flashes the given licenses oldest first and reports each result in the background
 * through CallHome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using ElriVik.TimeTagger;

namespace LorbeLix.Instruments;

/// <inheritdoc />
public class DeviceLicenser(TimeProvider timeProvider) : IDeviceLicenser
{
    /// <summary>
    /// Supplies the current time against which the expiration times of fetched licenses are
    /// compared.
    /// </summary>
    private readonly TimeProvider _timeProvider = timeProvider;

    private const string _requiredBackendVersionUrl = "https://license.vendor.example/tt_required_version.txt";
    private const string _licenseBaseUrl = "https://license.vendor.example";
    private const string _tt20LicenseBaseUrl = $"{_licenseBaseUrl}/tt20";
    private const string _ttuLicenseBaseUrl = $"{_licenseBaseUrl}/ttu";
    private const string _ttxLicenseBaseUrl = $"{_licenseBaseUrl}/ttx";
    private const string _licenseLogUrl = "https://license.vendor.example/log-flash";

    /// <summary>
    /// Used for failures the user can act on. The unexpected variant adds a support request and is
    /// filled with the exception type and message.
    /// </summary>
    private const string _expectedErrorTemplate = "License check failed due to\n{0}";
    private const string _unexpectedErrorTemplate = "License check failed due to\n{0}\nPlease contact customer support";

    /// <inheritdoc />
    public async Task<DeviceLicense[]> ObtainNewLicenses(DeviceLicense currentLicense)
    {
        // A FriendlyException thrown inside passes through unchanged because of the filter on the
        // last catch. An HttpRequestException from any request becomes an expected-error message,
        // and every other exception becomes an unexpected one.
        try
        {
            using var client = new HttpClient();

            // A null body means the server returned a non-success status, and that status's reason
            // phrase goes into the message.
            var (requiredBackendVersion, _, reasonPhrase) = await TryGetContent(client, _requiredBackendVersionUrl);

            if (requiredBackendVersion is null)
            {
                throw new FriendlyException(string.Format(_expectedErrorTemplate, reasonPhrase));
            }

            var currentBackendVersion = TT.getVersion();

            // Example: a local version 2.17.4 against a required 2.18 compares 17 with 18 and
            // gives a negative result, so the check stops before any license is requested.
            if (CompareVersions(currentBackendVersion, requiredBackendVersion) < 0)
            {
                Context.Logger.LogTrace("Aborted licence update check because current backend version {BackendVersion} is older than required version {RequiredVersion}", currentBackendVersion, requiredBackendVersion);
                throw new FriendlyException("Could not check for a new license because your\nTime Tagger Lab is outdated. Please install the most\nrecent version to check for new licenses.");
            }

            var urls = new List<string>();

            // Ultra and X devices are looked up at two addresses, the second with a '-2' suffix,
            // and hits from both are considered. An unknown license type reaches the final catch
            // as an unexpected error.
            switch (currentLicense)
            {
                case TimeTagger20License tt20License:
                    urls.Add($"{_tt20LicenseBaseUrl}/{tt20License.SerialNumber}");
                    break;
                case TimeTaggerUltraLicense ttuLicense:
                    urls.Add($"{_ttuLicenseBaseUrl}/{ttuLicense.SerialNumber}-{ttuLicense.FpgaId}");
                    urls.Add($"{_ttuLicenseBaseUrl}/{ttuLicense.SerialNumber}-{ttuLicense.FpgaId}-2");
                    break;
                case TimeTaggerXLicense ttxLicense:
                    urls.Add($"{_ttxLicenseBaseUrl}/{ttxLicense.SerialNumber}-{ttxLicense.FpgaId}");
                    urls.Add($"{_ttxLicenseBaseUrl}/{ttxLicense.SerialNumber}-{ttxLicense.FpgaId}-2");
                    break;
                default:
                    throw new InvalidOperationException($"Unknown model {currentLicense.Model}");
            }

            var newLicenses = new List<DeviceLicense>();

            foreach (var url in urls)
            {
                var (hexString, status, reason) = await TryGetContent(client, url);

                if (hexString is not null)
                {
                    DeviceLicense license;

                    try
                    {
                        // A body that cannot be turned into a license counts as an unexpected
                        // error and ends the whole check.
                        license = DeviceLicenseFactory.CreateDeviceLicenseFromHexString(hexString);
                    }
                    catch (Exception e)
                    {
                        Context.Logger.LogTrace(e, "Could not deserialize license data from {URL}. Size: {Length}, Content: {Content}", url, hexString.Length, hexString);
                        Checker.ShouldNotBeHere(e);
                        throw new FriendlyException(string.Format(_unexpectedErrorTemplate, $"{e.GetType()}:  {e.Message}"));
                    }

                    // Nullable.Compare ranks null below any value, so a fetched license is kept
                    // when the current one has an older timestamp or none. A license without an
                    // expiration time never counts as expired, and one expiring exactly now does.
                    var newerTimestamp = !currentLicense.IsSameOrBetterThan(license);
                    var expired = license.ExpirationTime is { } expirationTime && expirationTime <= _timeProvider.GetUtcNow();

                    if (newerTimestamp && !expired)
                    {
                        newLicenses.Add(license);
                    }
                }
                else if (status is not System.Net.HttpStatusCode.NotFound) // Not found indicates that a license does not exists.
                {
                    // Any other non-success status aborts the whole check and discards licenses
                    // already collected from earlier addresses.
                    throw new FriendlyException(string.Format(_expectedErrorTemplate, reason));
                }
            }

            return newLicenses.ToArray();
        }
        catch (HttpRequestException e)
        {
            Context.Logger.LogTrace(e, "License check failed");
            var message = e.Message;

            if (e.InnerException is SocketException socketException &&
                socketException.SocketErrorCode == SocketError.HostNotFound)
            {
                message = "Server not found. Please check your internet access.";
            }

            throw new FriendlyException(string.Format(_expectedErrorTemplate, message));
        }
        catch (Exception e) when (e is not FriendlyException)
        {
            Checker.ShouldNotBeHere(e);
            throw new FriendlyException(string.Format(_unexpectedErrorTemplate, $"{e.GetType()}:  {e.Message}"));
        }
    }

    /// <summary>
    /// Returns the body only for a 2xx status; otherwise the body is null and the caller decides
    /// what to do from the status and reason phrase. Transport failures from GetAsync are not
    /// caught here.
    /// </summary>
    private async Task<(string? hexString, HttpStatusCode httpStatus, string? reasonPhrase)> TryGetContent(HttpClient client, string url)
    {
        using HttpResponseMessage response = await client.GetAsync(url);

        // EnsureSuccessStatusCode is not used deliberately because we need a more descriptive error message.
        if (response.IsSuccessStatusCode)
        {
            using HttpContent content = response.Content;
            // ... Read the string.
            var s = await content.ReadAsStringAsync();

            return (s, response.StatusCode, response.ReasonPhrase);
        }

        Context.Logger.LogTrace("Get request for {URL} failed due to {Reason}", url, response.ReasonPhrase);

        return (null, response.StatusCode, response.ReasonPhrase);
    }

    /// <inheritdoc />
    public void UpdateLicenses(IEnumerable<DeviceLicense> newLicenses)
    {
        // Sorts oldest first, with licenses lacking a timestamp ahead of all others, so the newest
        // license is flashed last.
        var licenses = newLicenses.OrderBy(l => l.Timestamp);

        DeviceLicense? newLicense = null;

        try
        {
            foreach (var license in licenses)
            {
                newLicense = license;
                TT.flashLicense(license.SerialNumber, license.HexLicenseString);
                // Each successful flash sends a notification on the thread pool without waiting
                // for it, and its outcome never affects the update.
                Task.Run(() => CallHome(new { serial = license.SerialNumber, Success = true, target = 2, TimestampSeconds = license.TimestampSeconds.GetValueOrDefault() }));
            }
        }
        catch (Exception e)
        {
            Checker.ShouldNotBeHere(e);
            // newLicense names the license whose flash failed. Licenses flashed before it stay
            // flashed, the failure is reported in the background, and the exception is rethrown to
            // the caller.
            Task.Run(() => CallHome(new { serial = newLicense.SerialNumber, Success = false, target = 2, TimestampSeconds = newLicense.TimestampSeconds.GetValueOrDefault(), Error = e.Message }));
            throw;
        }
    }

    /// <summary>
    /// Serializes the object to JSON and posts it synchronously. Any failure, including a
    /// non-success response, is only written to the trace log.
    /// </summary>
    private static void CallHome(object jsonObject)
    {
        try
        {
            var stringContent = new StringContent(JsonSerializer.Serialize(jsonObject), Encoding.UTF8, "application/json");
            using var httpClient = new HttpClient();
            using var request = new HttpRequestMessage(new HttpMethod("POST"), _licenseLogUrl);
            request.Content = stringContent;

            using var response = httpClient.Send(request);

            Context.Logger.LogTrace(response.IsSuccessStatusCode ? "License update notification: OK." : $"License update notification: NOK. {response.ReasonPhrase}");
        }
        catch (Exception e)
        {
            Context.Logger.LogTrace($"License update notification: NOK. {e.Message}");
        }
    }

    /// <summary>
    /// Compares only the leading run of digits and dots after any whitespace, so '2.18.0-rc1' is
    /// read as '2.18.0'. The result is negative, zero or positive, as a comparer's would be.
    /// </summary>
    internal static int CompareVersions(string currentVersion, string requiredVersion)
    {
        var currentParts = new string(currentVersion.TrimStart().TakeWhile(c => ".0123456789".Contains(c)).ToArray())
            .Split('.');

        var requiredParts = new string(requiredVersion.TrimStart().TakeWhile(c => ".0123456789".Contains(c)).ToArray())
            .Split('.');

        for (var i = 0; i < Math.Min(currentParts.Length, requiredParts.Length); i++)
        {
            // After leading zeros are removed, a longer digit string is the larger number, and
            // strings of equal length compare ordinally, which matches numeric order. For example,
            // '9' against '10' gives -1, and '07' equals '7'.
            var c = currentParts[i].TrimStart('0');
            var y = requiredParts[i].TrimStart('0');

            if (c.Length != y.Length)
            {
                return c.Length >= y.Length ? 1 : -1;
            }

            var comparison = string.Compare(c, y, StringComparison.Ordinal);

            if (comparison != 0)
            {
                return comparison;
            }
        }
        
        // When all shared parts are equal, the version with more parts wins, so 2.18.1 beats 2.18
        // and even 2.18.0 counts as newer than 2.18.
        if (currentParts.Length != requiredParts.Length)
        {
            return currentParts.Length >= requiredParts.Length ? 1 : -1;
        }
        else
        {
            return 0;
        }
    }
}
