namespace TorvaRix.PortableDisplay;

/// <summary>
/// Where the product keeps its data and logs, and which launcher options apply. Normal mode uses
/// the legacy Settings folder beside the application folder; standalone mode keeps its files under
/// the application folder's Standalone folder.
/// </summary>
internal sealed record ProductPaths(string Data, string Logs, string TargetManifest, string OptionsFile, LauncherOptions Options)
{
    internal static bool IsStandalone(string[] args)
        => args.Any(a => a is "--standalone" or "--standalone-settings");

    /// <summary>
    /// Removes the launcher's own flags, keeping the order of the rest.
    /// </summary>
    internal static string[] VendorArguments(string[] args)
        => args.Where(a => a is not ("--standalone" or "--settings" or "--standalone-settings")).ToArray();

    /// <summary>
    /// A malformed options file throws InvalidDataException before any folder or registry value is
    /// written. Without a standalone options file, a standalone launch does not register.
    /// </summary>
    internal static ProductPaths Load(string applicationDirectory, string product, bool standalone)
    {
        // At a drive root there is no parent, so the application folder is used instead.
        var legacy = Path.Combine(Directory.GetParent(applicationDirectory)?.FullName ?? applicationDirectory, "Settings", product);
        var targetManifest = Path.Combine(applicationDirectory, "LauncherManifest.txt");
        if (!standalone)
        {
            return new ProductPaths(legacy, legacy, targetManifest, targetManifest, LauncherOptions.Read(applicationDirectory));
        }
        var standaloneDirectory = Path.Combine(applicationDirectory, "Standalone");
        var optionsFile = Path.Combine(standaloneDirectory, "LauncherManifest.txt");
        var options = File.Exists(optionsFile)
            ? LauncherOptions.Parse(File.ReadAllText(optionsFile), defaultRegistration: false)
            : new LauncherOptions(false);
        var data = options.UseLegacySettings ? legacy : Path.Combine(standaloneDirectory, "Data");
        return new ProductPaths(data, Path.Combine(standaloneDirectory, "Logs"), targetManifest, optionsFile, options);
    }

    internal void CheckLegacyChoice()
    {
        if (Options.UseLegacySettings && !Directory.Exists(Data))
        {
            throw new DirectoryNotFoundException($"기존 설정 폴더를 찾지 못했습니다: {Data}. 빈 폴더를 새로 만들지 않았습니다. 폴더를 확인하거나 UseLegacySettings 항목을 false로 바꾸세요.");
        }
    }
}
