namespace ZenreNo.Agent;

/// <summary>Refuses writes that a browser sends on behalf of a page on another origin.</summary>
/// <remarks>
/// A page on another site can still run script and send a <c>fetch('/api/...')</c> to this loopback host,
/// which is indistinguishable from a request from this UI except by the <c>Sec-Fetch-Site</c> header,
/// which no page can forge.
/// </remarks>
public static class BrowserGuard
{
    public static bool IsForeign(string? secFetchSite, string? secFetchMode, string method, PathString path)
    {
        // A missing header, "same-origin" or "none" (a typed address or bookmark) is never treated
        // as foreign. Only requests the browser marks as coming from another site are checked.
        if (secFetchSite != "cross-site" && secFetchSite != "same-site") return false;
        // A link from elsewhere is still valid, but only as a top-level GET navigation and only for
        // content outside the API. Everything else is treated as a foreign write.
        bool navigation = secFetchMode == "navigate" && HttpMethods.IsGet(method)
                          && !path.StartsWithSegments("/api");
        return !navigation;
    }
}
