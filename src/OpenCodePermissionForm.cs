/*
 * Immutable records describe a form by id, session, title and directory, with fields listing
 * label-description-preview options.
 */
namespace ZenreNo.Agent;

internal sealed record OpenCodeForm(
    string Id,
    string SessionId,
    string Title,
    OpenCodeFormField[] Fields,
    string Directory);

internal sealed record OpenCodeFormField(
    string Key,
    string Title,
    string Description,
    bool Custom,
    (string Label, string Description, string Preview)[] Options);
