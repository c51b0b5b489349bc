namespace ZenreNo.Agent;

// Looks a live panel key up in saved config.
// Children of a stack are keyed page/widget:child.
public static class PanelWidgets
{
    /// <summary>
    /// Disabled pages and disabled stack children are skipped, and both key and type must match. A
    /// null key, an empty key or no match gives null.
    /// </summary>
    public static WidgetConfig Find(AgentConfig c, string deviceId, string key, string type)
        => string.IsNullOrEmpty(key) ? null
         : c.PagesFor(deviceId).Where(p => p.Enabled).SelectMany(p => (p.Widgets ?? []).SelectMany(w
               => new[] { (Key: p.Id + "/" + w.Id, Widget: w) }
                  .Concat(StackWidgets.Children(w).Where(ch => ch.Enabled)
                      .Select(ch => (Key: p.Id + "/" + w.Id + ":" + ch.Id, Widget: new WidgetConfig { Id = ch.Id, Type = ch.Type, Options = ch.Options })))))
             .FirstOrDefault(x => x.Widget.Type == type && x.Key == key).Widget;
}
