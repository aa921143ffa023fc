/*
 * Queries a licence server for newer licences of connected devices and writes accepted ones to the
 * hardware. ObtainUpdates first checks that the installed backend meets the server's required
 * version. It then fetches candidate licences for every device in parallel, keeps those newer than
 * the active licence and not expired, and merges them into at most one update per device.
 * FilterRemainingUpdates re-checks earlier updates against licence sets read later. UpdateLicenses
 * flashes licences oldest first while device discovery is suppressed, reports each outcome to the
 * server in the background, and reads the device back; failures shown to the user surface as
 * FriendlyException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using LorbeLix.Instruments.Flavors;
using ElriVik.TimeTagger;

namespace LorbeLix.Instruments;

public class DeviceLicenser : IDeviceLicenser
{
    /// <summary>
    /// Supplies the current time for the expiry check in IsNewerAndValid, so expiry follows this
    /// provider rather than reading the system clock directly.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    private readonly IMetaTimeTagger _metaTimeTagger;
    private readonly ILocalDeviceFlavorFactory _flavorFactory;

    private const string _requiredBackendVersionUrl = "https://license.vendor.example/tt_required_version.txt";
    private const string _licenseBaseUrl = "https://license.vendor.example";
    private const string _tt20LicenseBaseUrl = "https://license.vendor.example/tt20";
    private const string _ttuLicenseBaseUrl = "https://license.vendor.example/ttu";
    private const string _ttxLicenseBaseUrl = "https://license.vendor.example/ttx";
    private const string _licenseLogUrl = "https://license.vendor.example/log-flash";
    /// <summary>
    /// Template for failures with a known cause such as network errors, timeouts or server
    /// refusals; {0} is the reason. The unexpected variant below adds a support hint for failures
    /// that should not occur.
    /// </summary>
    private const string _expectedErrorTemplate = "License check failed due to\n{0}";

    private const string _unexpectedErrorTemplate = "License check failed due to\n{0}\n" +
                                                    "Please contact customer support";

    public DeviceLicenser(TimeProvider timeProvider,
        IMetaTimeTagger metaTimeTagger,
        ILocalDeviceFlavorFactory flavorFactory)
    {
        _timeProvider = timeProvider;
        _metaTimeTagger = metaTimeTagger;
        _flavorFactory = flavorFactory;
    }

    public async Task<IReadOnlyList<DeviceLicenseUpdate>> ObtainUpdates(
        IReadOnlyList<DeviceLicenseSet> currentLicenses)
    {
        if (currentLicenses.Count == 0)
        {
            // No licenses for real devices
            // Either no devices => no license availability check possible
            // Or only virtual devices => no license available or required
            return [];
        }

        try
        {
            using HttpClient client = new();

            // Runs before any licence request. If the version file cannot be read or the backend
            // is too old, it throws FriendlyException and no per-device request is made. The one
            // client is shared by this check and all parallel device requests, and it is disposed
            // when the method leaves.
            await EnsureLicenseServerIsCompatible(client);

            // Per-device requests run concurrently, each using the set's Active licence (the
            // temporary one if present) as its baseline. Devices with nothing new yield null and
            // OfType drops them, so the result can be shorter than the input. If any request
            // throws, awaiting WhenAll rethrows it into the handlers below.
            return (await Task.WhenAll(
                    currentLicenses
                        .Select(licenseSet => ObtainUpdate(client, licenseSet.Active))))
                .OfType<DeviceLicenseUpdate>()
                .ToArray();
        }
        catch (HttpRequestException ex)
        {
            Context.Logger.LogTrace(ex, "License check failed");

            string reason = ex.Message;

            // A DNS failure is turned into a hint about internet access; any other HTTP failure
            // keeps the exception's own message as the reason.
            if (ex.InnerException is SocketException
                {
                    SocketErrorCode: SocketError.HostNotFound
                })
            {
                reason = "Server not found. Please check your internet access.";
            }

            throw new FriendlyException(string.Format(_expectedErrorTemplate, reason));
        }
        catch (OperationCanceledException ex)
        {
            // HttpClient timeouts surface as TaskCanceledException, which derives from
            // OperationCanceledException, so they are reported as a condition worth retrying.
            Context.Logger.LogTrace(ex, "License check timed out");

            throw new FriendlyException(
                string.Format(_expectedErrorTemplate,
                    "The license server did not respond in time. Please try again."));
        }
        catch (Exception ex) when (ex is not FriendlyException)
        {
            // Because of the filter, a FriendlyException from the version check or a device
            // request passes through unchanged. Everything else is wrapped with its type name and
            // the support hint.
            Checker.ShouldNotBeHere(ex);

            throw new FriendlyException(
                string.Format(_unexpectedErrorTemplate,
                    $"{ex.GetType()}:  {ex.Message}"));
        }
    }

    /// <summary>
    /// Reads the required version as plain text and compares it with TT.getVersion(); an equal or
    /// newer current version passes. A non-success response throws with the server's reason phrase.
    /// CompareVersions stops at the first character that is not a digit or a dot, so a trailing
    /// newline in the file does not matter.
    /// </summary>
    private async Task EnsureLicenseServerIsCompatible(HttpClient client)
    {
        (string? content, var _, var reasonPhrase) = await TryGetContent(
            client, _requiredBackendVersionUrl);

        if (content == null)
        {
            throw new FriendlyException(
                string.Format(_expectedErrorTemplate, reasonPhrase));
        }

        string currentVersion = TT.getVersion();
        string requiredVersion = content;

        if (CompareVersions(currentVersion, requiredVersion) < 0)
        {
            Context.Logger.LogTrace(
                "Aborted licence update check because current backend version {BackendVersion} is "
                + "older than required version {RequiredVersion}", currentVersion,
                requiredVersion);

            throw new FriendlyException(
                "Could not check for a new license because your\n"
                + "Time Tagger Lab is outdated. Please install the most\n"
                + "recent version to check for new licenses.");
        }
    }

    private async Task<DeviceLicenseUpdate?> ObtainUpdate(HttpClient client, DeviceLicense currentLicense)
    {
        List<string> urls = [];

        // TimeTagger20License yields one URL built from the serial. TimeTaggerUltraLicense and
        // TimeTaggerXLicense yield two URLs built from serial and FpgaId, the second with a "-2"
        // suffix, and both are fetched.
        switch (currentLicense)
        {
            case TimeTagger20License tt20:
                urls.Add(_tt20LicenseBaseUrl + "/" + tt20.SerialNumber);
                break;
            case TimeTaggerUltraLicense ttu:
                urls.Add(_ttuLicenseBaseUrl + "/" + ttu.SerialNumber + "-" + ttu.FpgaId);
                urls.Add(_ttuLicenseBaseUrl + "/" + ttu.SerialNumber + "-" + ttu.FpgaId + "-2");
                break;
            case TimeTaggerXLicense ttx:
                urls.Add(_ttxLicenseBaseUrl + "/" + ttx.SerialNumber + "-" + ttx.FpgaId);
                urls.Add(_ttxLicenseBaseUrl + "/" + ttx.SerialNumber + "-" + ttx.FpgaId + "-2");
                break;
            default:
                // Any other licence type cannot be looked up. This exception reaches the generic
                // handler in ObtainUpdates and becomes the unexpected-error message.
                throw new InvalidOperationException($"Unknown model {currentLicense.Model}");
        }

        List<DeviceLicense> newLicenses = [];
        foreach (string url in urls)
        {
            (string? content, HttpStatusCode statusCode, string reasonPhrase) = await TryGetContent(client, url);

            if (content == null)
            {
                // 404 means the server holds nothing at this URL, which is normal, for example
                // when there is no "-2" variant. Only that status is skipped; any other failure
                // aborts the whole check.
                if (statusCode == HttpStatusCode.NotFound)
                {
                    continue;
                }

                throw new FriendlyException(string.Format(_expectedErrorTemplate, reasonPhrase));
            }

            DeviceLicense license;

            // The body is the licence as a hex string. A parse failure is logged together with the
            // raw content and reported as unexpected instead of being skipped.
            try
            {
                license = DeviceLicenseFactory
                    .CreateDeviceLicenseFromHexString(content);
            }
            catch (Exception ex)
            {
                Context.Logger
                    .LogTrace(ex, "Could not deserialize license data from {URL}. Size: {Length}, "
                                  + "Content: {Content}", url, content.Length, content);

                Checker.ShouldNotBeHere(ex);

                throw new FriendlyException(
                    string.Format(_unexpectedErrorTemplate,
                        $"{ex.GetType()}:  {ex.Message}"));
            }

            // A licence for another serial is never accepted. It is skipped, so the remaining URLs
            // for the device are still tried.
            if (license.SerialNumber != currentLicense.SerialNumber)
            {
                Checker.ShouldNotBeHere(
                    "License from {URL} is for serial number {Serial} "
                    + "instead of {ExpectedSerial}",
                    [url, license.SerialNumber, currentLicense.SerialNumber]);
                continue;
            }

            // Candidates are judged only against the active licence, not against each other;
            // CreateUpdate chooses among them.
            if (IsNewerAndValid(license, currentLicense))
            {
                newLicenses.Add(license);
            }
        }

        // Null when no candidate survived.
        return CreateUpdate(newLicenses);
    }

    /// <summary>
    /// Re-checks updates obtained earlier against licence sets read later. An update whose serial
    /// has no current set is dropped. A permanent licence is kept only if it is newer than the
    /// current active licence, with no expiry check, while a temporary one must also be unexpired.
    /// An update left with neither part is dropped.
    /// </summary>
    public IReadOnlyList<DeviceLicenseUpdate> FilterRemainingUpdates(
        IReadOnlyList<DeviceLicenseUpdate> previousUpdates,
        IReadOnlyList<DeviceLicenseSet> currentLicenses)
    {
        var result = new List<DeviceLicenseUpdate>();

        foreach (DeviceLicenseUpdate previousUpdate in previousUpdates)
        {
            DeviceLicense? currentLicense = currentLicenses
                .FirstOrDefault(licenseSet => licenseSet.SerialNumber == previousUpdate.SerialNumber)
                ?.Active;

            if (currentLicense != null)
            {
                DeviceLicense? newPermanent = previousUpdate.Permanent;
                // Comparing with true treats a null Permanent and a Permanent that is not newer
                // the same way.
                if (newPermanent?.IsNewerThan(currentLicense) != true)
                {
                    newPermanent = null;
                }

                DeviceLicense? newTemporary = previousUpdate.Temporary;
                if (newTemporary != null && !IsNewerAndValid(newTemporary, currentLicense))
                {
                    newTemporary = null;
                }

                if (newPermanent != null || newTemporary != null)
                {
                    result.Add(new DeviceLicenseUpdate(newPermanent, newTemporary));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Requires IsNewerThan and an expiry strictly after now; a licence whose ExpirationTime equals
    /// the current time counts as expired.
    /// </summary>
    private bool IsNewerAndValid(DeviceLicense license, DeviceLicense currentLicense)
    {
        bool isNewer = license.IsNewerThan(currentLicense);
        bool isExpired = license.ExpirationTime <= _timeProvider.GetUtcNow();

        return isNewer && !isExpired;
    }

    /// <summary>
    /// Merges one device's accepted candidates into a single update: the latest permanent and the
    /// latest temporary by Timestamp. Returns null for an empty list. MaxBy gives null when one
    /// kind is absent, and the constructor's demand for at least one part holds because the list is
    /// not empty.
    /// </summary>
    private static DeviceLicenseUpdate? CreateUpdate(IReadOnlyCollection<DeviceLicense> licenses)
    {
        if (licenses.Count == 0)
        {
            return null;
        }

        DeviceLicense? permanent = licenses
            .Where(l => !l.IsTemporary)
            .MaxBy(l => l.Timestamp);

        DeviceLicense? temporary = licenses
            .Where(l => l.IsTemporary)
            .MaxBy(l => l.Timestamp);

        // A temporary licence superseded by the chosen permanent one is dropped, the same rule
        // DeviceLicenseSet applies.
        if (permanent != null && temporary != null && permanent.IsNewerThan(temporary))
        {
            Context.Logger.LogInformation(
                "Temporary license for {Serial} was ignored because it is superseded " +
                "by a permanent one", temporary.SerialNumber);

            temporary = null;
        }

        return new DeviceLicenseUpdate(permanent, temporary);
    }

    /// <summary>
    /// Returns the body only for a success status. Otherwise the content is null and the caller
    /// decides from the status code and reason phrase. Network errors are not caught here and
    /// propagate as HttpRequestException.
    /// </summary>
    private async Task<(string? content, HttpStatusCode statusCode, string reasonPhrase)> TryGetContent(
        HttpClient client,
        string url)
    {
        using HttpResponseMessage response = await client.GetAsync(url);

        if (response.IsSuccessStatusCode)
        {
            using HttpContent content = response.Content;

            return (await content.ReadAsStringAsync(),
                response.StatusCode,
                response.ReasonPhrase);
        }

        Context.Logger.LogTrace("Get request for {URL} failed due to {Reason}",
            url, response.ReasonPhrase);

        return (null, response.StatusCode, response.ReasonPhrase);
    }


    /// <summary>
    /// Flashes the licences on a thread-pool thread and returns the device as read back afterwards.
    /// Device discovery stays suppressed until the read-back finishes, because the handle is held
    /// for the whole lambda.
    /// </summary>
    public Task<ILocalDeviceFlavor> UpdateLicenses(string serialNumber,
        IReadOnlyList<DeviceLicense> newLicenses)
    {
        return Task.Run(async () =>
        {
            using var _ = await _metaTimeTagger.SuppressDeviceDiscoveryAsync();

            // Licences are written oldest first by Timestamp: a permanent at 100 and a temporary
            // at 120 go in that order. The first failure ends the loop, so later licences stay
            // unwritten.
            foreach (DeviceLicense license in newLicenses.OrderBy(l => l.Timestamp))
            {
                try
                {
                    FlashLicense(license);
                }
                catch (Exception ex)
                {
                    // The device is read back even after a failure so the exception carries its
                    // current state. If the read-back itself throws, a FailedDeviceFlavor holding
                    // that message is used instead.
                    ILocalDeviceFlavor refreshedFlavor;

                    try
                    {
                        refreshedFlavor = ReadBackDevice(serialNumber);
                    }
                    catch (Exception innerEx)
                    {
                        Checker.ShouldNotBeHere(innerEx);

                        refreshedFlavor = new FailedDeviceFlavor(serialNumber, innerEx.Message);
                    }

                    throw new LicenseUpdateFailedException(
                        $"Flashing of device {license.SerialNumber} failed due to\n"
                        + $"{ex.GetType()}:  {ex.Message}",
                        refreshedFlavor,
                        ex);
                }
            }

            return ReadBackDevice(serialNumber);
        });
    }

    /// <summary>
    /// Builds a fresh flavor for the serial. A FailedDeviceFlavor is returned, not thrown, so
    /// callers get a result even when the device cannot be read. Any other flavor type throws.
    /// </summary>
    private ILocalDeviceFlavor ReadBackDevice(string serialNumber)
    {
        ILocalDeviceFlavor newFlavor
            = _flavorFactory.CreateLocalDeviceFlavor(serialNumber);

        switch (newFlavor)
        {
            case LocalDeviceFlavor:
                return newFlavor;
            case FailedDeviceFlavor failedFlavor:
                Context.Logger.LogTrace(
                    "Could not read device {Serial} after flashing: {Error}",
                    serialNumber, failedFlavor.ErrorMessage);
                return failedFlavor;
            default:
                throw Checker.NewWrongPlaceException();
        }
    }

    /// <summary>
    /// Writes one licence with TT.flashLicense, then posts the outcome in the background without
    /// waiting, so the report never delays or changes the flash result. On failure the report
    /// includes the error message, and the original exception is rethrown with its stack.
    /// </summary>
    private static void FlashLicense(DeviceLicense license)
    {
        try
        {
            TT.flashLicense(license.SerialNumber, license.LicenseHex.NotNull());

            // TimestampSeconds falls back to 0 when it has no value.
            Task.Run(() => CallHome(new
            {
                serial = license.SerialNumber,
                successful = true,
                tool = 2,
                date_raw_seconds = license.TimestampSeconds.GetValueOrDefault()
            }));
        }
        catch (Exception ex)
        {
            Checker.ShouldNotBeHere(ex);

            Task.Run(() => CallHome(new
            {
                serial = license.SerialNumber,
                successful = false,
                tool = 2,
                date_raw_seconds = license.TimestampSeconds.GetValueOrDefault(),
                error = ex.Message
            }));
            throw;
        }
    }

    /// <summary>
    /// Posts the object as JSON to the licence log endpoint with a blocking Send, which is why
    /// callers run it through Task.Run. Every exception is caught and only trace-logged, so
    /// reporting cannot fail the caller.
    /// </summary>
    [SuppressMessage("ReSharper", "HeuristicUnreachableCode")]
    [SuppressMessage("ReSharper", "ConditionIsAlwaysTrueOrFalse")]
    private static void CallHome(object jsonObject)
    {
        try
        {
            var jsonData = JsonSerializer.Serialize(jsonObject);

            var stringContent = new StringContent(jsonData, Encoding.UTF8, "application/json");

            using var httpClient = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, _licenseLogUrl);
            request.Content = stringContent;
            using var response = httpClient.Send(request);

            Context.Logger.LogTrace(response.IsSuccessStatusCode
                ? "License update notification: OK."
                : "License update notification: NOK. " + response.ReasonPhrase);
        }
        catch (Exception ex)
        {
            Context.Logger.LogTrace(
                "License update notification: NOK. " + ex.Message);
        }
    }

    /// <summary>
    /// Compares dotted numeric versions part by part and returns negative, zero or positive. After
    /// leading whitespace is trimmed, each string keeps only its leading run of digits and dots, so
    /// "2.17.4 beta" reads as 2.17.4.
    /// </summary>
    internal static int CompareVersions(string currentVersion, string requiredVersion)
    {
        bool IsVersionChar(char c) => ".0123456789".Contains(c);

        string[] currentParts =
            new string(currentVersion
                .TrimStart()
                .TakeWhile(IsVersionChar)
                .ToArray())
            .Split('.');

        string[] requiredParts =
            new string(requiredVersion.TrimStart()
                .TakeWhile(IsVersionChar)
                .ToArray())
            .Split('.');

        int minLength = Math.Min(currentParts.Length, requiredParts.Length);
        for (var i = 0; i < minLength; i++)
        {
            // Leading zeros are removed so that a longer part is the larger number, and parts of
            // equal length compare by ordinal digit order. For current "2.17" against required
            // "2.9", part 1 is "17" (length 2) against "9" (length 1), so the result is 1 and the
            // check passes.
            string currentPart = currentParts[i].TrimStart('0');
            string requiredPart = requiredParts[i].TrimStart('0');

            if (currentPart.Length != requiredPart.Length)
            {
                return currentPart.Length < requiredPart.Length ? -1 : 1;
            }

            int comp = string.Compare(currentPart, requiredPart, StringComparison.Ordinal);

            if (comp != 0)
            {
                return comp;
            }
        }

        // When all shared parts match, the version with more parts is larger: "2.17" against
        // "2.17.0" gives -1.
        if (currentParts.Length != requiredParts.Length)
        {
            return currentParts.Length < requiredParts.Length ? -1 : 1;
        }

        return 0;
    }
}
