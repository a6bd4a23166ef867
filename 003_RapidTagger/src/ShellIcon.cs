namespace RapidTagger;

/// <summary>
/// Folder-tree icons for when the icon font is missing. Linux has no shell to ask, so every
/// folder and drive gets the drawn folder, and the computer none.
/// </summary>
public static class ShellIcon
{
    /// <summary>The icon for a folder or drive; <paramref name="withoutAccess"/> (a network drive) changes nothing, as the path is never touched.</summary>
    public static Image? GetIcon(string path, bool withoutAccess) => FluentIcons.Folder(16);

    public static Image? GetMyComputerIcon() => null;
}
