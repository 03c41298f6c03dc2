/*
 * Adds or removes a per-user Explorer navigation-pane entry that points at the sync root. It
 * writes a CLSID key under HKCU\Software\Classes and a matching Desktop NameSpace key, then asks
 * the shell to refresh. Register writes the class key before the namespace key, Unregister deletes
 * them in the reverse order, and IsRegistered reads TargetFolderPath back to compare it with a
 * root.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TelveFen.Provider;

internal static class ExplorerNamespace
{
    /// <summary>
    /// One class id names both registry keys, which keeps Register, Unregister and IsRegistered
    /// pointing at the same entry.
    /// </summary>
    private const string ClassId = "{80E0C8FA-7F03-4B90-91A6-5A5DF3C6A4A2}";
    private const string ClassesPath = @"Software\Classes\CLSID\" + ClassId;
    private const string NamespacePath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\" + ClassId;

    internal static void Register(string rootPath, string? iconPath)
    {
        var absoluteRoot = Path.GetFullPath(rootPath);
        // CreateSubKey opens the key if it already exists, so registering again overwrites values
        // in place and TargetFolderPath ends up pointing at the latest root.
        using (var key = Registry.CurrentUser.CreateSubKey(ClassesPath, true) ?? throw new InvalidOperationException("Não foi possível registrar o TelveFen no Explorer."))
        {
            // These values make the folder show up pinned in Explorer's navigation pane under the
            // name "TelveFen".
            key.SetValue(null, "TelveFen");
            key.SetValue("System.IsPinnedToNameSpaceTree", 1, RegistryValueKind.DWord);
            key.SetValue("System.ItemNameDisplay", "TelveFen");
            key.SetValue("SortOrderIndex", 0x42, RegistryValueKind.DWord);
            // Without an icon path a system icon resource is used; a given path is made absolute
            // first.
            using (var icon = key.CreateSubKey("DefaultIcon", true))
                icon?.SetValue(null, string.IsNullOrWhiteSpace(iconPath) ? "%SystemRoot%\\System32\\imageres.dll,-1043" : Path.GetFullPath(iconPath), RegistryValueKind.ExpandString);
            using (var inproc = key.CreateSubKey("InProcServer32", true))
                inproc?.SetValue(null, "%SystemRoot%\\System32\\shell32.dll", RegistryValueKind.ExpandString);
            using (var instance = key.CreateSubKey("Instance", true))
                instance?.SetValue("CLSID", "{0E5AAE11-A475-4C5B-AB00-C66DE400274E}");
            using (var bag = key.CreateSubKey("Instance\\InitPropertyBag", true))
            {
                bag?.SetValue("Attributes", 0x11, RegistryValueKind.DWord);
                // TargetFolderPath holds the absolute root that IsRegistered later compares
                // against.
                bag?.SetValue("TargetFolderPath", absoluteRoot, RegistryValueKind.ExpandString);
            }
            using (var shell = key.CreateSubKey("ShellFolder", true))
            {
                shell?.SetValue("FolderValueFlags", 0x28, RegistryValueKind.DWord);
                shell?.SetValue("Attributes", unchecked((int)0xF080004D), RegistryValueKind.DWord);
            }
        }
        // The namespace key is written only after the class key is complete.
        using var namespaceKey = Registry.CurrentUser.CreateSubKey(NamespacePath, true);
        namespaceKey?.SetValue(null, "TelveFen");
        ShellRefresh.Notify();
    }

    internal static void Unregister()
    {
        // Passing false makes each delete a no-op when the key is absent, so unregistering twice
        // succeeds.
        Registry.CurrentUser.DeleteSubKeyTree(NamespacePath, false);
        Registry.CurrentUser.DeleteSubKeyTree(ClassesPath, false);
        ShellRefresh.Notify();
    }

    internal static bool IsRegistered(string rootPath)
    {
        using var key = Registry.CurrentUser.OpenSubKey(ClassesPath);
        using var bag = key?.OpenSubKey("Instance\\InitPropertyBag");
        var target = bag?.GetValue("TargetFolderPath") as string;
        // Both sides are normalized and compared case-insensitively, so C:\Root and c:\root match.
        return target is not null && Path.GetFullPath(target).Equals(Path.GetFullPath(rootPath), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Broadcasts an association-changed event with no item, which prompts Explorer to reload so
/// namespace edits show up without restarting it.
/// </summary>
internal static class ShellRefresh
{
    private const uint ShcneAssocChanged = 0x08000000;
    private const uint ShcnfIdList = 0x0000;

    internal static void Notify()
    {
        NativeShell.SHChangeNotify(ShcneAssocChanged, ShcnfIdList, nint.Zero, nint.Zero);
    }
}

internal static partial class NativeShell
{
    [LibraryImport("shell32.dll")]
    internal static partial void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);
}
