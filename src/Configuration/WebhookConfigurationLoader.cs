/*
 * Turns an XML configuration file into a WebhookServiceConfiguration, and raises
 * WebhookConfigurationException for missing, duplicate or malformed settings. Load expands
 * environment variables in the path, resolves it to an absolute path and loads the XDocument. It
 * then passes the document to Parse together with the file's directory, which is the base for
 * relative TriggerDirectory values. Parse walks Server, Tenants/Tenant and Events/Event, and hands
 * each event to ParseEvent. The small attribute readers below trim values, apply defaults and
 * reject bad input. Names are compared ordinally, so duplicate checks and later lookups are
 * case-sensitive.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Gardetra.WebhookService.Configuration;

public static class WebhookConfigurationLoader
{
    /// <summary>
    /// Used when the Server element or its Port attribute is absent or blank.
    /// </summary>
    private const int DefaultPort = 8080;
    private const string DefaultTriggerFileExtension = "trigger";
    /// <summary>
    /// These two defaults equal the optional parameter values of EventDefinition. An event built
    /// directly in code therefore gets the same file naming as one loaded here.
    /// </summary>
    private const string DefaultTriggerFileNameTemplate =
        "{event}_{yyyyMMdd_HHmmss}_{guid}";

    public static WebhookServiceConfiguration Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new WebhookConfigurationException(
                "Configuration path is required.");
        }

        // Resolving happens after variable expansion. A relative result is resolved against the
        // process's current directory, not against any configuration location.
        var fullPath = Path.GetFullPath(
            Environment.ExpandEnvironmentVariables(path));

        if (!File.Exists(fullPath))
        {
            throw new WebhookConfigurationException(
                $"Configuration file was not found: {fullPath}");
        }

        try
        {
            var document = XDocument.Load(fullPath);
            // The file's directory becomes the base for relative TriggerDirectory paths. The
            // current directory is used only if GetDirectoryName yields null.
            var baseDirectory = Path.GetDirectoryName(fullPath)
                ?? Directory.GetCurrentDirectory();

            return Parse(document, baseDirectory);
        }
        catch (WebhookConfigurationException)
        {
            // Validation errors raised by Parse pass through here with their own message.
            throw;
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or XmlException)
        {
            // Only I/O, access and XML syntax failures are wrapped, keeping the original as the
            // inner exception. Other exception types propagate unchanged.
            throw new WebhookConfigurationException(
                $"Failed to load configuration file: {fullPath}",
                exception);
        }
    }

    /// <summary>
    /// Public, so an in-memory document can be parsed without a file. baseDirectory is used only to
    /// resolve relative TriggerDirectory values.
    /// </summary>
    public static WebhookServiceConfiguration Parse(
        XDocument document,
        string baseDirectory)
    {
        var root = document.Root;
        // The string converts to an XName with no namespace. A root element placed in an XML
        // namespace therefore fails this check.
        if (root is null || root.Name != "WebhookService")
        {
            throw new WebhookConfigurationException(
                "Root element must be WebhookService.");
        }

        // Server is optional; without it the port is 8080.
        var port = ReadPort(root.Element("Server"));

        var tenantsElement = root.Element("Tenants")
                             ?? throw new WebhookConfigurationException(
                                 "Tenants element is required.");

        // An ordinal set treats "Acme" and "acme" as two tenants, while a repeated exact name is
        // rejected.
        var tenantNames = new HashSet<string>(StringComparer.Ordinal);
        var tenants = new List<TenantDefinition>();

        // Only direct Tenant children are read; other child elements of Tenants are ignored.
        foreach (var tenantElement in tenantsElement.Elements("Tenant"))
        {
            var tenantName = RequiredAttribute(tenantElement, "Name");
            if (!tenantNames.Add(tenantName))
            {
                throw new WebhookConfigurationException(
                    $"Duplicate tenant name: {tenantName}");
            }

            // The API key is the trimmed text of a child element, not an attribute.
            var apiKey = RequiredElementValue(tenantElement, "ApiKey");
            var eventsElement = tenantElement.Element("Events")
                                ?? throw new WebhookConfigurationException(
                                    $"Events element is required for tenant '{tenantName}'.");

            // Event names need only be unique within one tenant; two tenants may both define an
            // event with the same name.
            var eventNames = new HashSet<string>(StringComparer.Ordinal);
            var events = new List<EventDefinition>();

            foreach (var eventElement in eventsElement.Elements("Event"))
            {
                var eventDefinition = ParseEvent(
                    eventElement,
                    tenantName,
                    baseDirectory);

                if (!eventNames.Add(eventDefinition.Name))
                {
                    throw new WebhookConfigurationException(
                        $"Duplicate event name '{eventDefinition.Name}' for tenant '{tenantName}'.");
                }

                events.Add(eventDefinition);
            }

            // This check runs after the loop, so an Events element with no Event children fails
            // here.
            if (events.Count == 0)
            {
                throw new WebhookConfigurationException(
                    $"Tenant '{tenantName}' must define at least one event.");
            }

            // Duplicates were rejected above, so the ToDictionary call inside TenantDefinition
            // never sees a repeated event name.
            tenants.Add(new TenantDefinition(tenantName, apiKey, events));
        }

        // An empty Tenants element, or one whose children are not named Tenant, ends up here.
        if (tenants.Count == 0)
        {
            throw new WebhookConfigurationException(
                "At least one tenant must be configured.");
        }

        return new WebhookServiceConfiguration(port, tenants);
    }

    private static EventDefinition ParseEvent(
        XElement eventElement,
        string tenantName,
        string baseDirectory)
    {
        // Attributes are read in this order: name, directory, extension, template, mode. The first
        // bad one determines the error message.
        var eventName = RequiredAttribute(eventElement, "Name");
        // A relative value is joined to the configuration file's directory. For example, "out"
        // with the file at /etc/hooks/config.xml becomes /etc/hooks/out.
        var directory = ResolvePath(
            RequiredAttribute(eventElement, "TriggerDirectory"),
            baseDirectory);
        var triggerFileExtension = ReadTriggerFileExtension(
            eventElement,
            tenantName,
            eventName);
        var triggerFileNameTemplate = ReadTriggerFileNameTemplate(
            eventElement,
            tenantName,
            eventName);

        var modeValue = RequiredAttribute(eventElement, "TriggerMode");
        // ignoreCase is true, so "debounce" and "DEBOUNCE" both parse.
        if (!Enum.TryParse<TriggerMode>(modeValue, true, out var mode))
        {
            throw new WebhookConfigurationException(
                $"Event '{eventName}' for tenant '{tenantName}' has unsupported TriggerMode '{modeValue}'.");
        }

        // For modes other than Debounce both values stay null, and the two attributes are never
        // read, so their contents do not matter.
        int? debounceSeconds = null;
        int? maxWaitSeconds = null;

        // Each value is checked only for being a positive integer.
        if (mode == TriggerMode.Debounce)
        {
            debounceSeconds = RequiredPositiveIntAttribute(
                eventElement,
                "DebounceSeconds",
                tenantName,
                eventName);
            maxWaitSeconds = RequiredPositiveIntAttribute(
                eventElement,
                "MaxWaitSeconds",
                tenantName,
                eventName);
        }

        return new EventDefinition(
            eventName,
            directory,
            mode,
            debounceSeconds,
            maxWaitSeconds,
            triggerFileExtension,
            triggerFileNameTemplate);
    }

    private static string ReadTriggerFileNameTemplate(
        XElement eventElement,
        string tenantName,
        string eventName)
    {
        var value = OptionalAttribute(eventElement, "TriggerFileNameTemplate");

        // A missing or whitespace-only attribute gives the default template.
        if (string.IsNullOrWhiteSpace(value))
        {
            return DefaultTriggerFileNameTemplate;
        }

        value = value.Trim();

        // The limit applies to the trimmed template.
        if (value.Length > 180)
        {
            throw new WebhookConfigurationException(
                $"Event '{eventName}' for tenant '{tenantName}' has too long TriggerFileNameTemplate.");
        }

        // Any ".." is rejected, not only a whole path segment; "a..b" fails too.
        var containsParentDirectory = value.Contains(
            "..",
            StringComparison.Ordinal);

        // Any colon fails, so a value such as "C:x" cannot name a drive.
        var containsDriveSeparator = value.Contains(
            ':',
            StringComparison.Ordinal);

        // char.IsControl also catches tabs and line breaks.
        var containsSeparatorOrControlCharacter = value.Any(character =>
            character == '/' ||
            character == '\\' ||
            char.IsControl(character));

        if (containsParentDirectory
            || containsDriveSeparator
            || containsSeparatorOrControlCharacter)
        {
            throw new WebhookConfigurationException(
                $"Event '{eventName}' for tenant '{tenantName}' has invalid TriggerFileNameTemplate. Path separators, drive names, '..', and control characters are not allowed.");
        }

        return value;
    }

    private static string ReadTriggerFileExtension(
        XElement eventElement,
        string tenantName,
        string eventName)
    {
        var value = OptionalAttribute(eventElement, "TriggerFileExtension");

        if (string.IsNullOrWhiteSpace(value))
        {
            return DefaultTriggerFileExtension;
        }

        // Only one leading dot is removed. For example, " .JSON " trims to ".JSON", becomes "JSON"
        // and is returned as "json". "." becomes empty and fails below, while "..txt" keeps a dot
        // and fails the character check.
        var extension = value.Trim();

        if (extension.StartsWith(".", StringComparison.Ordinal))
        {
            extension = extension[1..];
        }

        if (string.IsNullOrWhiteSpace(extension))
        {
            throw new WebhookConfigurationException(
                $"Event '{eventName}' for tenant '{tenantName}' has empty TriggerFileExtension.");
        }

        // Multi-part extensions such as "tar.gz" fail, because '.' is not a letter or digit.
        if (extension.Length > 32 || extension.Any(character =>
                !IsAsciiLetterOrDigit(character)))
        {
            throw new WebhookConfigurationException(
                $"Event '{eventName}' for tenant '{tenantName}' has invalid TriggerFileExtension '{value}'. Use only letters and digits, for example json, txt, or trigger.");
        }

        // Lower-casing means "JSON" and "json" produce the same extension.
        return extension.ToLowerInvariant();
    }

    /// <summary>
    /// Unlike char.IsLetterOrDigit, this accepts only the 62 ASCII letters and digits, so 'é' or
    /// full-width digits are rejected.
    /// </summary>
    private static bool IsAsciiLetterOrDigit(char character)
    {
        return (character is >= 'a' and <= 'z')
               || (character is >= 'A' and <= 'Z')
               || (character is >= '0' and <= '9');
    }

    private static int ReadPort(XElement? serverElement)
    {
        if (serverElement is null)
        {
            return DefaultPort;
        }

        var value = OptionalAttribute(serverElement, "Port");
        if (string.IsNullOrWhiteSpace(value))
        {
            return DefaultPort;
        }

        // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " +443 " gives
        // 443. "0", "70000" and "80a" all raise the same range error.
        if (!int.TryParse(
                value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var port) ||
            port is < 1 or > 65535)
        {
            throw new WebhookConfigurationException(
                "Server Port must be between 1 and 65535.");
        }

        return port;
    }

    private static string RequiredAttribute(
        XElement element,
        string name)
    {
        var value = OptionalAttribute(element, name);
        // A whitespace-only value counts as missing. The returned value is trimmed, so Name=" a "
        // is stored and checked for duplicates as "a".
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new WebhookConfigurationException(
                $"Attribute '{name}' is required on element '{element.Name.LocalName}'.");
        }

        return value.Trim();
    }

    /// <summary>
    /// Returns null when the attribute is absent and does not trim; callers do that.
    /// </summary>
    private static string? OptionalAttribute(
        XElement element,
        string name)
        => element.Attribute(name)?.Value;

    private static string RequiredElementValue(
        XElement element,
        string name)
    {
        // XElement.Value joins the text of all descendants, so text inside nested child elements
        // becomes part of the value.
        var value = element.Element(name)?.Value;
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new WebhookConfigurationException(
                $"Element '{name}' is required under '{element.Name.LocalName}'.");
        }

        return value.Trim();
    }

    private static int RequiredPositiveIntAttribute(
        XElement element,
        string name,
        string tenantName,
        string eventName)
    {
        var value = RequiredAttribute(element, name);

        // "0" and "-5" are rejected here. A missing attribute is reported earlier by
        // RequiredAttribute with its generic message.
        if (!int.TryParse(
                value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var result) ||
            result <= 0)
        {
            throw new WebhookConfigurationException(
                $"Event '{eventName}' for tenant '{tenantName}' requires positive integer {name}.");
        }

        return result;
    }

    private static string ResolvePath(string path, string baseDirectory)
    {
        var expanded = Environment.ExpandEnvironmentVariables(path);

        try
        {
            // A fully qualified path is only normalized; anything else is combined with the base
            // directory first.
            if (Path.IsPathFullyQualified(expanded))
            {
                return Path.GetFullPath(expanded);
            }

            return Path.GetFullPath(Path.Combine(baseDirectory, expanded));
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or NotSupportedException
            or PathTooLongException)
        {
            // The message shows the value as written, before environment variables are expanded.
            throw new WebhookConfigurationException(
                $"Invalid TriggerDirectory path: {path}",
                exception);
        }
    }
}
