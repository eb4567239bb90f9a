/*
 * Wraps a failed asset load for a ResourceKey. Its message names the key and path and adds the
 * distinct inner-exception messages.
 */
using System;

namespace Blitterzone.Resources;

/// <summary>
/// Thrown when a bundled <see cref="ResourceKey"/> asset fails to load during startup.
/// </summary>
public sealed class ResourceLoadException : Exception
{
    public ResourceLoadException(ResourceKey key, string assetPath, Exception innerException)
        : base(BuildMessage(key, assetPath, innerException), innerException)
    {
    }

    private static string BuildMessage(ResourceKey key, string assetPath, Exception innerException)
    {
        string displayPath = string.IsNullOrEmpty(assetPath) ? "(unknown path)" : assetPath;
        string message = $"Failed to load resource {key} ({displayPath}).";
        Exception? current = innerException;
        // Walks at most four levels of the inner chain, starting with innerException itself. It
        // skips blank messages and any already contained in the text, and separates each added one
        // with a blank line.
        for (int depth = 0; current != null && depth < 4; current = current.InnerException, depth++)
        {
            if (string.IsNullOrWhiteSpace(current.Message))
                continue;
            if (message.IndexOf(current.Message, StringComparison.Ordinal) >= 0)
                continue;
            message += "\n\n" + current.Message;
        }
        return message;
    }
}
