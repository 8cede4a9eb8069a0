/*
 * Immutable news entry with four text fields, including publish time as a string.
 */
namespace LauncherSlim;

/// <summary>
/// Being a record, two items with identical field values compare equal.
/// </summary>
public record NewsItem(string Title, string Body, string Tag, string Published);
