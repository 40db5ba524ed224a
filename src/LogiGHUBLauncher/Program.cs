/*
 * Starts the G HUB executable from a portable folder, keeps a readable log, and can register the
 * launcher with Windows for the current user. Main resolves product paths and options, picks the
 * target from the manifest and decides on registration. It then either stops early, for startup
 * maintenance or an explicit registration run, or starts the target, waits for it and compares
 * SHA-256 hashes taken before and after the run. A changed executable is signature-checked and,
 * outside standalone mode, recorded in a version file and zipped into a releases folder. The step
 * variable names the current phase, so any exception is logged and shown with that phase, and the
 * process returns 1.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;
using TorvaRix.PortableDisplay;

namespace TorvaRix.LogiGHUBLauncher;

internal static class Program
{
    private const uint MbIconError = 0x10;
    private const string RegisteredApplicationName = "TorvaRix Logitech G HUB";
    private const string ManifestFileName = "LauncherManifest.txt";
    private const string StartupRegistryValue = "TorvaRixLogiGHUBRegistration";
    private const string LauncherVersion = "1.0.0";
    private const string DefaultExecutable = "lghub.exe";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref WinTrustData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint Size;
        public string FilePath;
        public nint File;
        public nint KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // The trailing separator is removed so that Directory.GetParent returns the real parent;
        // with the separator kept, GetParent would return this same directory.
        var applicationDirectory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var appsDirectory = Directory.GetParent(applicationDirectory)?.FullName ?? applicationDirectory;
        var launcherExecutable = Path.Combine(applicationDirectory, "LogiGHUBLauncher.exe");
        var startupExecutable = Path.Combine(applicationDirectory, "LogiGHUBStartup.exe");
        var settingsDirectory = Path.Combine(appsDirectory, "Settings", "LogiGHUB");
        // This path is used for failures that happen before ProductPaths.Load supplies the product
        // log folder.
        var logPath = Path.Combine(settingsDirectory, "LogiGHUBLauncher.log");
        var step = "G HUB 실행 준비";
        try
        {
            var standaloneRequested = ProductPaths.IsStandalone(args);
            // Standalone mode is refused under the startup executable's name; the throw reaches
            // the catch, which logs it and returns 1.
            if (standaloneRequested && string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "LogiGHUBStartup", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("시작 유지관리 EXE는 기존 경로를 유지합니다. 독립 실행에는 LogiGHUBLauncher.exe를 사용하세요.");
            }
            // When a settings flag is present and StandaloneConsole.Open returns false, the run
            // ends with 0 and nothing is launched.
            if (args.Any(a => a is "--settings" or "--standalone-settings") && !StandaloneConsole.Open(applicationDirectory, "LogiGHUB"))
            {
                return 0;
            }
            // From here on, the filtered arguments are both checked for registration flags and
            // forwarded to the target.
            args = ProductPaths.VendorArguments(args);
            var product = ProductPaths.Load(applicationDirectory, "LogiGHUB", standaloneRequested);
            logPath = Path.Combine(product.Logs, "LogiGHUBLauncher.log");
            product.CheckLegacyChoice();
            settingsDirectory = product.Data;
            var productOptions = product.Options;
            ReadableLog.Record(logPath, "시작", "G HUB 실행 준비를 시작했습니다.");
            // The target is resolved before any registry write, so a malformed manifest stops the
            // run before registration.
            var targetExecutable = ResolveTargetExecutableFromManifest(applicationDirectory, product.TargetManifest);
            EnsurePersistentSettingsFolder(settingsDirectory);
            var startupMaintenance = string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "LogiGHUBStartup", StringComparison.OrdinalIgnoreCase);
            // A run counts as registration-only when --register or --ensure-registration (any
            // case) is the sole argument; otherwise it is a normal launch that forwards the
            // arguments.
            var explicitRegistration = args.Length == 1 && (args[0].Equals("--register", StringComparison.OrdinalIgnoreCase) || args[0].Equals("--ensure-registration", StringComparison.OrdinalIgnoreCase));
            if (productOptions.NeedsRegistration(startupMaintenance, explicitRegistration))
            {
                EnsureWindowsRegistration(applicationDirectory, settingsDirectory, launcherExecutable, startupExecutable);
            }
            else
            {
                ReadableLog.Record(logPath, "진행", "제품 실행 설정에 따라 Windows 자동 등록을 요청하지 않았습니다. 기존 등록값은 변경하지 않았습니다.");
            }
            // The Run value written by EnsureWindowsRegistration starts LogiGHUBStartup.exe at
            // logon; under that name Main refreshes registration and folders and returns before
            // launching G HUB.
            if (startupMaintenance)
            {
                ReadableLog.Record(logPath, "완료", "현재 PC의 시작 등록과 로그 폴더 준비를 확인했습니다. G HUB 화면은 실행하지 않았습니다.", "Startup registration and settings verification completed.");
                return 0;
            }
            // Returns before hashing, so a registration-only run never needs the target file.
            if (explicitRegistration)
            {
                ReadableLog.Record(logPath, "완료", "현재 PC의 등록 갱신을 마쳤습니다. 서버 저장이나 장치 동작 결과가 아닙니다.", "Registration verification completed.");
                return 0;
            }
            // The hash is taken before launch so HandleCompletedManualUpdate can tell whether the
            // executable changed during the run; a missing target throws here as
            // FileNotFoundException.
            var beforeLaunchHash = Hash(targetExecutable);
            var launchInfo = new ProcessStartInfo
            {
                FileName = targetExecutable,
                WorkingDirectory = applicationDirectory,
                UseShellExecute = false,
            };
            // ArgumentList passes each argument separately, so arguments with spaces or quotes
            // reach the target intact.
            foreach (var argument in args)
            {
                launchInfo.ArgumentList.Add(argument);
            }
            step = "G HUB 프로세스 실행";
            ReadableLog.Record(logPath, "요청", "G HUB 프로세스 실행을 요청합니다.");
            using var child = Process.Start(launchInfo) ?? throw new InvalidOperationException("LogiGHUB 프로세스를 시작하지 못했습니다.");
            ReadableLog.Record(logPath, "진행", "G HUB 프로세스 시작을 확인했습니다. 화면 표시와 장치 동작은 확인되지 않았습니다.");
            child.WaitForExit();
            ReadableLog.ProcessExited(logPath, "G HUB", child.ExitCode, "App=" + targetExecutable);
            step = standaloneRequested ? "G HUB 업데이트 검사" : "G HUB 업데이트 검사 및 ZIP 생성";
            // A throw from update handling goes to the catch, so the run returns 1 even when the
            // target exited with 0.
            HandleCompletedManualUpdate(applicationDirectory, appsDirectory, targetExecutable, beforeLaunchHash, logPath, standaloneRequested);
            return child.ExitCode;
        }
        catch (Exception ex)
        {
            ReadableLog.Show(ReadableLog.Failure(logPath, step, ex), "G HUB 실행 기록", true);
            return 1;
        }
    }

    private static string ResolveTargetExecutable(string applicationDirectory)
        => ResolveTargetExecutableFromManifest(applicationDirectory, Path.Combine(applicationDirectory, ManifestFileName));

    /// <summary>
    /// Falls back to lghub.exe in the application directory when the manifest is absent or has no
    /// TargetExecutable line. A relative value is joined to the application directory, so
    /// tools\lghub.exe becomes &lt;app&gt;\tools\lghub.exe; a rooted value is used as given.
    /// </summary>
    private static string ResolveTargetExecutableFromManifest(string applicationDirectory, string manifestPath)
    {
        if (File.Exists(manifestPath))
        {
            var configured = LauncherOptions.ReadTargetExecutable(File.ReadAllText(manifestPath));
            if (configured is not null)
            {
                return Path.IsPathRooted(configured) ? configured : Path.Combine(applicationDirectory, configured);
            }
        }
        return Path.Combine(applicationDirectory, DefaultExecutable);
    }

    /// <summary>
    /// Nothing is written unless the hash changed. VerifySignedExecutable throws before any file is
    /// written, so an executable that fails verification gets neither a version file nor a package.
    /// </summary>
    private static void HandleCompletedManualUpdate(string applicationDirectory, string etcDirectory, string targetExecutable, string executableHashBeforeLaunch, string logPath, bool standalone = false)
    {
        var afterLaunchHash = Hash(targetExecutable);
        if (string.Equals(afterLaunchHash, executableHashBeforeLaunch, StringComparison.OrdinalIgnoreCase))
        {
            ReadableLog.Record(logPath, "확인대기", "실행 전후 G HUB 파일 변경을 감지하지 못했습니다. 다른 서비스와 업데이트 수행 여부는 확인되지 않았습니다.");
            return;
        }
        ReadableLog.Record(logPath, "변경감지", "G HUB 실행 파일 변경을 감지했습니다. 서명 검사와 ZIP 생성은 아직 완료되지 않았습니다.");

        var version = ReadVersion(targetExecutable);
        VerifySignedExecutable(targetExecutable);
        if (standalone)
        {
            ReadableLog.Record(logPath, "확인대기", "G HUB 변경 파일 검사는 통과했습니다. 개인 DB·장치 정보 보호를 위해 독립 모드에서는 자동 배포 ZIP을 만들지 않습니다. 재배포에는 검증된 벤더 원본을 사용하세요.");
            return;
        }
        var metadata = $"Product=LogiGHUB\nArchitecture=x64\n" +
                       $"ProductVersion={version}\n" +
                       $"FileVersion={version}\n" +
                       "UpdateMethod=manual\n" +
                       $"UpdatedExecutableSHA256={afterLaunchHash}\n";
        // The version file is written into the application directory before zipping, but the entry
        // loop below skips it, so it stays out of the archive.
        File.WriteAllText(Path.Combine(applicationDirectory, "PORTABLE-VERSION.txt"), metadata, new UTF8Encoding(false));

        // etcDirectory is the apps directory from Main, so the releases folder sits two levels
        // above the application folder: for <root>\Apps\LogiGHUB, packages go to
        // <root>\releases\LogiGHUB.
        var releasesDirectory = Path.Combine(Directory.GetParent(etcDirectory)?.FullName ?? etcDirectory, "releases", "LogiGHUB");
        Directory.CreateDirectory(releasesDirectory);
        var package = Path.Combine(releasesDirectory, $"LogiGHUBPortable-{version}-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            // Every file under the application directory, subfolders included, is stored under a
            // LogiGHUB folder in the archive. Only the top-level PORTABLE-VERSION.txt is left out,
            // because a nested file of that name has a longer relative path.
            foreach (var file in Directory.EnumerateFiles(applicationDirectory, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(applicationDirectory, file);
                if (!string.Equals(relative, "PORTABLE-VERSION.txt", StringComparison.OrdinalIgnoreCase))
                {
                    archive.CreateEntryFromFile(file, Path.Combine("LogiGHUB", relative), CompressionLevel.Optimal);
                }
            }
        }
        ReadableLog.Record(logPath, "완료", $"G HUB 파일 변경 후 서명 검사를 통과하고 로컬 ZIP을 생성했습니다. 확인 버전: {version}. 서버 게시·다른 PC 적용은 확인되지 않았습니다.", $"Manual update packaged. Version={version}; Package={package}; SHA256={afterLaunchHash}");
    }

    private static string ReadVersion(string executablePath)
    {
        var info = FileVersionInfo.GetVersionInfo(executablePath);
        var parts = new[] { info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart };
        return parts.All(v => v >= 0)
            ? string.Join('.', parts.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            : "0.0.0.0";
    }

    /// <summary>
    /// Two checks must both pass: WinVerifyTrust on the file, and an X509Chain build for the
    /// certificate taken from its signature. Any failure, including the checks' own exceptions, is
    /// rethrown as one InvalidOperationException that carries the original as its inner exception.
    /// </summary>
    private static void VerifySignedExecutable(string executablePath)
    {
        // The file info lives in unmanaged memory because WinTrustData holds only a pointer to it;
        // StructureToPtr also allocates an unmanaged copy of FilePath.
        var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        Marshal.StructureToPtr(new WinTrustFileInfo { Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = executablePath }, fileInfo, false);
        try
        {
            // WINTRUST_ACTION_GENERIC_VERIFY_V2 on a file (WTD_CHOICE_FILE 1, WTD_UI_NONE 2) checks
            // that the signature covers the file's current content and that its signer chains to a
            // trusted root; 0 means trusted.
            var verifyAction = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            var trustData = new WinTrustData { Size = (uint)Marshal.SizeOf<WinTrustData>(), UiChoice = 2, UnionChoice = 1, File = fileInfo };
            if (WinVerifyTrust(nint.Zero, ref verifyAction, ref trustData) != 0)
            {
                throw new InvalidOperationException("업데이트된 실행 파일의 서명 검증에 실패했습니다.");
            }
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(executablePath));
            using var chain = new X509Chain();
            if (!chain.Build(certificate))
            {
                throw new InvalidOperationException("업데이트된 실행 파일의 인증서 신뢰 검증에 실패했습니다.");
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("LogiGHUB 실행 파일 서명을 확인할 수 없습니다.", ex);
        }
        finally
        {
            // DestroyStructure frees the marshalled FilePath string and must run before
            // FreeHGlobal, which frees only the block itself.
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfo);
            Marshal.FreeHGlobal(fileInfo);
        }
    }

    /// <summary>
    /// Returns the SHA-256 digest as 64 uppercase hex characters; throws if the file is missing or
    /// cannot be opened for reading.
    /// </summary>
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static void EnsurePersistentSettingsFolder(string settingsDirectory)
    {
        Directory.CreateDirectory(settingsDirectory);
    }

    /// <summary>
    /// All keys are under HKEY_CURRENT_USER, so no administrator rights are needed. CreateSubKey
    /// opens existing keys and SetValue overwrites values, so repeated calls leave the same state.
    /// </summary>
    private static void EnsureWindowsRegistration(string applicationDirectory, string settingsDirectory, string launcherExecutable, string startupExecutable)
    {
        var icon = $"\"{launcherExecutable}\",0";
        var command = $"\"{launcherExecutable}\" \"%1\"";
        var runCommand = $"\"{startupExecutable}\"";

        using (var app = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\LogiGHUBLauncher.exe")!)
        {
            app.SetValue("FriendlyAppName", RegisteredApplicationName);
            using var open = app.CreateSubKey(@"shell\open\command")!;
            open.SetValue(null, command);
        }
        using (var registeredApplications = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications")!)
        {
            registeredApplications.SetValue(RegisteredApplicationName, @"Software\TorvaRix\LogiGHUB\Capabilities");
        }
        using (var capabilities = Registry.CurrentUser.CreateSubKey(@"Software\TorvaRix\LogiGHUB\Capabilities")!)
        {
            capabilities.SetValue("ApplicationName", RegisteredApplicationName);
            capabilities.SetValue("ApplicationDescription", "TorvaRix portable LogiGHUB");
            capabilities.SetValue("ApplicationIcon", icon);
        }
        using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!)
        {
            // This value starts the startup executable at each user logon, and Main treats that
            // run as startup maintenance.
            run.SetValue(StartupRegistryValue, runCommand);
        }
        using var torvaRix = Registry.CurrentUser.CreateSubKey(@"Software\TorvaRix\LogiGHUB")!;
        torvaRix.SetValue("InstallDirectory", applicationDirectory);
        torvaRix.SetValue("SettingsDirectory", settingsDirectory);
        torvaRix.SetValue("LauncherVersion", LauncherVersion);
    }
}
