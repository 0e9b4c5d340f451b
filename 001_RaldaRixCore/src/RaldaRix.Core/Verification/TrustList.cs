using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace RaldaRix.Core.Verification;

/// <summary>
/// The set of qualified providers recognised by a published Trusted List, read
/// from the list itself rather than from any statement made to this clinic.
/// </summary>
/// <remarks>
/// <para>
/// The list is an EU standard (TS 119 612). Its namespace is the ETSI one even in
/// the Spanish list, and the entry for a certificate can be withdrawn as well as
/// granted — a provider whose registration lapses stays on the list with a
/// different status, so "is it recognised" is always read together with "as of
/// when", which is why <see cref="IssueDate"/> and <see cref="NextUpdate"/> travel
/// with the set.
/// </para>
/// </remarks>
public sealed class TrustList
{
    /// <summary>
    /// Thumbprints are hex strings, so comparing them case-insensitively lets the same certificate
    /// written in either case hit one entry. TryAdd everywhere means the first entry for a
    /// thumbprint always wins.
    /// </summary>
    private readonly Dictionary<string, (X509Certificate2 Cert, string SchemeName)> _byThumbprint
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a new list on every call, so callers cannot change the set through it.
    /// </summary>
    public IReadOnlyCollection<X509Certificate2> Certificates
        => _byThumbprint.Values.Select(v => v.Cert).ToList();

    /// <summary>When this version of the list was issued.</summary>
    public DateTimeOffset? IssueDate { get; private set; }

    /// <summary>
    /// The latest moment the publisher promises to have reissued the list.
    /// </summary>
    /// <remarks>
    /// Past this the list should not be relied on, because the file says nothing
    /// about withdrawals of trust that took place since; see <see cref="IsStale"/>.
    /// </remarks>
    public DateTimeOffset? NextUpdate { get; private set; }

    /// <summary>How many certificates the list recognises.</summary>
    public int Count => _byThumbprint.Count;

    /// <summary>Reads a TS 119 612 document.</summary>
    public static TrustList FromTslXml(string xml)
    {
        var list = new TrustList();
        var doc  = XDocument.Parse(xml);
        // The namespace is fixed. A document in any other namespace parses to an empty list with
        // null dates rather than an error.
        XNamespace ns = "http://uri.etsi.org/02231/v2#";

        list.IssueDate  = ParseDate(doc.Descendants(ns + "ListIssueDateTime").FirstOrDefault()?.Value);
        // The date is the first child element of NextUpdate. If it is missing, NextUpdate stays
        // null and IsStale never returns true.
        list.NextUpdate = ParseDate(doc.Descendants(ns + "NextUpdate").Elements().FirstOrDefault()?.Value);

        foreach (var provider in doc.Descendants(ns + "TrustServiceProvider"))
        {
            // "?" stands in when the provider has no readable name, so entries are still kept.
            var name = provider.Descendants(ns + "TSPName").Elements().FirstOrDefault()?.Value.Trim() ?? "?";
            foreach (var svc in provider.Descendants(ns + "ServiceInformation"))
            {
                // A missing status becomes "", which matches neither ending, so the service is
                // skipped.
                var status = svc.Element(ns + "ServiceStatus")?.Value ?? "";
                // Only the last part of the status URI is compared. Withdrawn or any other status
                // drops every certificate of that service.
                if (!status.EndsWith("undersupervision", StringComparison.OrdinalIgnoreCase)
                    && !status.EndsWith("granted", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Descendants also reaches certificates nested deeper inside the service's
                // identity.
                foreach (var certEl in svc.Descendants(ns + "X509Certificate"))
                {
                    try
                    {
                        // Bad base64 or bytes that do not decode as a certificate skip that one
                        // entry only. The rest of the list still loads.
                        var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certEl.Value.Trim()));
                        // A certificate named by two providers keeps the first provider's name.
                        list._byThumbprint.TryAdd(cert.Thumbprint, (cert, name));
                    }
                    catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException) { }
                }
            }
        }
        return list;
    }

    /// <summary>
    /// A list made from certificates the operator typed themselves.
    /// </summary>
    /// <remarks>
    /// This is the offline fallback: it lets a clinic distribute the keys of its
    /// local providers by hand. Thumbprints are pinned, so what is trusted is exactly
    /// these bytes and never something that claims to be them.
    /// </remarks>
    public static TrustList FromCertificates(IEnumerable<X509Certificate2> anchors, string provider = "Local")
    {
        var list = new TrustList();
        // A list built this way has no IssueDate or NextUpdate, so IsStale is always false for it.
        foreach (var cert in anchors)
            list._byThumbprint.TryAdd(cert.Thumbprint, (cert, provider));
        return list;
    }

    /// <summary>Joins two lists, keeping the first entry for a thumbprint that appears in both.</summary>
    public TrustList Merge(TrustList other)
    {
        // This list is changed in place and returned. Its own dates are kept, and other's dates
        // and entries are left untouched.
        foreach (var (tp, v) in other._byThumbprint)
            _byThumbprint.TryAdd(tp, v);
        return this;
    }

    /// <summary>Which provider asserts this certificate, or null when none does.</summary>
    public string? ProviderOf(X509Certificate2 cert)
        => _byThumbprint.TryGetValue(cert.Thumbprint, out var v) ? v.SchemeName : null;

    /// <summary>True when the publisher's promised refresh date has passed.</summary>
    public bool IsStale(DateTimeOffset now) => NextUpdate is { } n && now > n;

    // The official list writes its dates as UTC ("...Z"), which DateTimeOffset.TryParse
    // gets right; anything unreadable becomes null.
    private static DateTimeOffset? ParseDate(string? s)
        => DateTimeOffset.TryParse(s, out var d) ? d : null;
}
