// Stand-in for the Windows registry (Microsoft.Win32.Registry.CurrentUser and RegistryKey), compiled only when
// not building on Windows. Keys are folders under $REGISTRY_STAND_IN (else ~/.registry-stand-in); a key's values
// are name=value lines in values.txt in its folder, "@" naming the default value.
namespace Microsoft.Win32;

internal static class Registry
{
    internal static readonly RegistryKey CurrentUser = new(Path.Combine(
        Environment.GetEnvironmentVariable("REGISTRY_STAND_IN") is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".registry-stand-in"),
        "HKEY_CURRENT_USER"));
}

internal sealed class RegistryKey : IDisposable
{
    private readonly string folder;

    internal RegistryKey(string folder) => this.folder = folder;

    public RegistryKey CreateSubKey(string subkey)
    {
        var child = Path.Combine(subkey.Split('\\').Prepend(folder).ToArray());
        Directory.CreateDirectory(child);
        return new RegistryKey(child);
    }

    /// <summary>
    /// Replaces a value of the same name in place, so repeated writes leave the same file.
    /// </summary>
    public void SetValue(string? name, object value)
    {
        var file = Path.Combine(folder, "values.txt");
        var prefix = (name ?? "@") + "=";
        var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
        var index = lines.FindIndex(l => l.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        if (index < 0) lines.Add(prefix + value);
        else lines[index] = prefix + value;
        File.WriteAllLines(file, lines);
    }

    public void Dispose()
    {
    }
}
