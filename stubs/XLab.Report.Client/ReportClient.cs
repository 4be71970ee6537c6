// Stand-in for the XLab.Report.Client library, which no package registry serves. It holds only the
// members DorriRix calls (DorriRixReportApi, ProblemReporter) and speaks a minimal protocol of its
// own: POST {Endpoint}reports as multipart/form-data (product, version, message, optional file part
// "log"), header X-Product-Key; a 2xx answer carries JSON {"reportId": "..."}.
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace XLab.Report.Client;

/// <summary>Where and as what a report is sent.</summary>
public sealed class ReportClientOptions
{
    /// <summary>Base address of the report backend; it ends with '/'.</summary>
    public required Uri Endpoint { get; init; }
    public required string Product { get; init; }
    public required string Version { get; init; }
    public required string ProductKey { get; init; }
}

/// <summary>The backend's receipt for one report.</summary>
public sealed record ReportResult(string ReportId);

/// <summary>Sends problem reports to the report backend over HTTP.</summary>
public sealed class ReportClient : IDisposable
{
    private readonly ReportClientOptions _options;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public ReportClient(ReportClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
    }

    /// <summary>
    /// Sends <paramref name="message"/> with the file at <paramref name="attachmentFilePath"/> (if any).
    /// The file is read completely before the returned task ends, so the caller may delete it then.
    /// A non-2xx answer throws <see cref="HttpRequestException"/>.
    /// </summary>
    public async Task<ReportResult> SendAsync(string message, string? attachmentFilePath, CancellationToken ct)
    {
        using var form = new MultipartFormDataContent
        {
            { new StringContent(_options.Product), "product" },
            { new StringContent(_options.Version), "version" },
            { new StringContent(message ?? ""), "message" },
        };
        if (!string.IsNullOrEmpty(attachmentFilePath))
        {
            var log = new ByteArrayContent(await File.ReadAllBytesAsync(attachmentFilePath, ct).ConfigureAwait(false));
            log.Headers.ContentType = new MediaTypeHeaderValue("text/plain") { CharSet = "utf-8" };
            form.Add(log, "log", Path.GetFileName(attachmentFilePath));
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_options.Endpoint, "reports")) { Content = form };
        request.Headers.Add("X-Product-Key", _options.ProductKey);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var receipt = await response.Content.ReadFromJsonAsync<Receipt>(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(receipt?.ReportId))
        {
            throw new HttpRequestException("The report backend answered without a report id.");
        }
        return new ReportResult(receipt.ReportId);
    }

    public void Dispose() => _http.Dispose();

    private sealed record Receipt(string? ReportId);
}
