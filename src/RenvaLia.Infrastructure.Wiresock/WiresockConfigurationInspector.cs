/*
 * Parses tunnel configuration text and reports which required keys and sections are present,
 * without checking their values. Inspect reads lines in order and tracks the latest bracketed
 * section header. It stores key/value pairs from the Interface and Peer sections in
 * case-insensitive dictionaries, where a later duplicate key overwrites an earlier one, and drops
 * lines in any other section. It then splits the AllowedIPs list and adds one issue message for
 * each missing required key or empty section.
 */
namespace RenvaLia.Infrastructure.Wiresock;

public static class WiresockConfigurationInspector
{
    public static WiresockConfigurationInspection Inspect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);

        // Empty until the first header, so key lines before any section match neither Interface
        // nor Peer and are ignored.
        var currentSection = string.Empty;
        var interfaceValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var peerValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        using var reader = new StringReader(content);
        string? rawLine;
        while ((rawLine = reader.ReadLine()) != null)
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // The inner text is trimmed, so "[ Peer ]" selects section "Peer".
                currentSection = line[1..^1].Trim();
                continue;
            }

            // Plain comments are skipped, but a "#@ws:" prefix marks a line whose remainder is
            // parsed as an ordinary key line, e.g. "#@ws: AllowedApps = a.exe" stores AllowedApps
            // in the current section.
            if (line.StartsWith('#'))
            {
                if (!line.StartsWith("#@ws:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                line = line["#@ws:".Length..].Trim();
            }

            // Only the first '=' splits the line, so values ending in '=' padding stay intact; a
            // missing '=' or an empty key (index 0) skips the line.
            var separatorIndex = line.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = line[..separatorIndex].Trim();
            var value = line[(separatorIndex + 1)..].Trim();

            if (string.Equals(currentSection, "Interface", StringComparison.OrdinalIgnoreCase))
            {
                interfaceValues[key] = value;
                continue;
            }

            if (string.Equals(currentSection, "Peer", StringComparison.OrdinalIgnoreCase))
            {
                peerValues[key] = value;
            }
        }

        // A present but empty AllowedIPs value counts as present for HasAllowedIps yet yields an
        // empty list.
        var allowedIps = peerValues.TryGetValue("AllowedIPs", out var allowedIpsValue)
            ? SplitCommaSeparatedValues(allowedIpsValue)
            : Array.Empty<string>();
        var issues = new List<string>();

        AddRequiredIssue(interfaceValues, "PrivateKey", "Missing [Interface] PrivateKey.", issues);
        AddRequiredIssue(interfaceValues, "Address", "Missing [Interface] Address.", issues);
        AddRequiredIssue(peerValues, "PublicKey", "Missing [Peer] PublicKey.", issues);
        AddRequiredIssue(peerValues, "Endpoint", "Missing [Peer] Endpoint.", issues);
        AddRequiredIssue(peerValues, "AllowedIPs", "Missing [Peer] AllowedIPs.", issues);

        // A header with no key lines leaves its dictionary empty, so that section is reported
        // missing here as well as each of its required keys.
        if (!interfaceValues.Any())
        {
            issues.Add("Missing [Interface] section.");
        }

        if (!peerValues.Any())
        {
            issues.Add("Missing [Peer] section.");
        }

        return new WiresockConfigurationInspection
        {
            HasInterfaceSection = interfaceValues.Any(),
            HasPeerSection = peerValues.Any(),
            HasPrivateKey = interfaceValues.ContainsKey("PrivateKey"),
            HasAddress = interfaceValues.ContainsKey("Address"),
            HasPublicKey = peerValues.ContainsKey("PublicKey"),
            HasEndpoint = peerValues.ContainsKey("Endpoint"),
            HasAllowedIps = peerValues.ContainsKey("AllowedIPs"),
            AllowedIps = allowedIps,
            Issues = issues
        };
    }

    private static IReadOnlyList<string> SplitCommaSeparatedValues(string value)
    {
        return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static void AddRequiredIssue(
        IReadOnlyDictionary<string, string> values,
        string key,
        string issue,
        ICollection<string> issues)
    {
        if (!values.ContainsKey(key))
        {
            issues.Add(issue);
        }
    }
}
