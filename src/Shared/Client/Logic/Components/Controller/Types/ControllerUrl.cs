/*
 * Holds a controller address with its optional SPA configuration, and is a value type for
 * equality: two instances are equal when both URL and SPA config are equal.
 */
using System;
using System.Text.Json.Serialization;
using JetBrains.Annotations;
using Shared.Client.Spa;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Types;

public class ControllerUrl : IEquatable<ControllerUrl>
{
    [JsonInclude]
    public readonly Uri Url;

    public SpaConfig? Spa { get; set; }

    public ControllerUrl(Uri url, [CanBeNull] SpaConfig? spa = default)
    {
        Url = url;
        Spa = spa;
    }

    public override string ToString()
    {
        return Url.ToString();
    }

    public override int GetHashCode()
    {
        // Hashes only the URL string, so instances differing only in SPA config share a hash but
        // stay unequal.
        unchecked
        {
            return Url is not null ? Url.ToString().GetStableHashCode() : 0;
        }
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as ControllerUrl);
    }

    public bool Equals(ControllerUrl? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return Equals(Url, other.Url) && Equals(Spa, other.Spa);
    }
}
