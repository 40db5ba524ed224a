/*
 * Parses the launcher manifest, a key=value text file, into the registration and legacy-settings
 * options, and separately extracts the target executable path. Both parsers skip blank lines and
 * lines starting with # or ;, and both throw InvalidDataException on malformed input rather than
 * falling back to defaults.
 */
namespace TorvaRix.PortableDisplay;

internal sealed record LauncherOptions(bool RegisterOnLaunch, bool UseLegacySettings = false)
{
    /// <summary>
    /// A missing manifest means registration on launch and no legacy settings.
    /// </summary>
    internal static LauncherOptions Read(string applicationDirectory)
    {
        var manifest = Path.Combine(applicationDirectory, "LauncherManifest.txt");
        return File.Exists(manifest)
            ? Parse(File.ReadAllText(manifest), defaultRegistration: true)
            : new LauncherOptions(true);
    }

    /// <summary>
    /// Lines are split on \n and trimmed, so CRLF files parse too. Keys other than the two options
    /// are ignored and a SettingsDirectory key is rejected. A repeated option (in any case) or a
    /// value that bool.TryParse rejects throws; for example, registerOnLaunch = False sets
    /// registration to false.
    /// </summary>
    internal static LauncherOptions Parse(string text, bool defaultRegistration)
    {
        var registration = defaultRegistration;
        var legacy = false;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;
            var separator = line.IndexOf('=');
            if (separator <= 0) throw new InvalidDataException("LauncherManifest.txt에 key=value 형식이 아닌 줄이 있습니다. 원본을 보존하고 해당 줄을 확인하세요.");
            var key = line[..separator].Trim();
            var rawValue = line[(separator + 1)..].Trim();
            if (key.Equals("SettingsDirectory", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("저장 경로 변경 항목은 아직 지원하지 않습니다. 원본을 보존하고 SettingsDirectory 항목을 제거하면 기존 경로를 사용합니다.");
            }
            if (!key.Equals("RegisterOnLaunch", StringComparison.OrdinalIgnoreCase)
                && !key.Equals("UseLegacySettings", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (!seen.Add(key)) throw new InvalidDataException("LauncherManifest.txt의 실행 설정 키가 중복되었습니다. 원본을 보존하고 중복 항목을 확인하세요.");
            if (!bool.TryParse(rawValue, out var value)) throw new InvalidDataException("실행 설정 값은 true 또는 false여야 합니다. 설정을 자동 초기화하지 않았습니다.");
            if (key.Equals("RegisterOnLaunch", StringComparison.OrdinalIgnoreCase)) registration = value;
            else legacy = value;
        }
        return new LauncherOptions(registration, legacy);
    }

    internal bool NeedsRegistration(bool startupMaintenance, bool explicitRegistration)
        => RegisterOnLaunch || startupMaintenance || explicitRegistration;

    /// <summary>
    /// Splitting with a limit of two keeps any '=' inside the value. Returns null when there is no
    /// TargetExecutable line; a second such line, a missing '=' or a blank value throws.
    /// </summary>
    internal static string? ReadTargetExecutable(string text)
    {
        string? result = null;
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;
            var parts = line.Split('=', 2);
            if (!parts[0].Trim().Equals("TargetExecutable", StringComparison.OrdinalIgnoreCase)) continue;
            if (result is not null || parts.Length != 2 || string.IsNullOrWhiteSpace(parts[1])) throw new InvalidDataException("TargetExecutable은 비어 있지 않은 값 하나만 지정하세요. 기존 파일은 보존했습니다.");
            result = parts[1].Trim();
        }
        return result;
    }
}
