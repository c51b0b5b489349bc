using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using QRCoder;

namespace ZenreNo.Agent;

/// How the phone's pages look: "look" in the sense of CSS, palette aside.
/// Styles and fonts are fixed lists; each phone says which of them it can draw.
public sealed class AppearanceConfig
{
    public string? Style { get; set; } // default | cards | flat | borderless | seamless | glass
    public string? Font { get; set; } // default | sans | rounded | condensed | serif | mono
    public int? FontScale { get; set; } // percent; 100 is the phone's own size
    public int? Radius { get; set; } // CSS pixels
    public int? Gap { get; set; }
    public int? Padding { get; set; }
    public int? PagePadding { get; set; }
    public bool? Border { get; set; } // nil means "whatever the style does"
    public bool? Shadow { get; set; }

    internal void Normalize(bool widget = false)
    {
        // An unknown style or font falls back to null, which leaves the choice to the phone.
        Style = Style is "default" or "cards" or "flat" or "borderless" or "seamless" or "glass" ? Style : null;
        Font = Font is "default" or "sans" or "rounded" or "condensed" or "serif" or "mono" ? Font : null;
        // Scale is clamped to 50–200 percent, for example 250 becomes 200.
        FontScale = FontScale is { } f ? Math.Clamp(f, 50, 200) : null;
        // A widget's appearance never carries Gap or PagePadding; both are cleared.
        Radius = Bound(Radius, 32); Gap = widget ? null : Bound(Gap, 24); Padding = Bound(Padding, 24);
        PagePadding = widget ? null : Bound(PagePadding, 32);
    }

    /// <summary>
    /// Null stays null (unset), and negative values become 0.
    /// </summary>
    private static int? Bound(int? value, int max) => value is { } v ? Math.Clamp(v, 0, max) : null;

    /// <summary>
    /// A shallow copy is enough here because every member is a string or a nullable value type.
    /// </summary>
    public AppearanceConfig Clone() => (AppearanceConfig)MemberwiseClone();
}
