using TorvaRix.PortableDisplay;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;
namespace TorvaRix.LogiGHUBLauncher;
internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Trimming the trailing separator is needed so GetParent returns the real parent folder
        // instead of the launcher folder itself.
        var launcherDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var appRoot = Directory.GetParent(launcherDirectory)?.FullName
            ?? throw new InvalidOperationException("ETC 상위 폴더를 확인할 수 없습니다.");
        var launcherPath = Path.Combine(launcherDirectory, "LogiGHUBLauncher.exe");
        var startupPath = Path.Combine(launcherDirectory, "LogiGHUBStartup.exe");
        var settingsRoot = Path.Combine(appRoot, "Settings", "LogiGHUB");
        var logFile = Path.Combine(settingsRoot, "LogiGHUBLauncher.log");
        var step = "G HUB 실행 준비";
        try
        {
            ReadableLog.Record(logFile, "시작", "G HUB 실행 준비를 시작했습니다.");
            var executablePath = ResolveTargetExecutable(launcherDirectory);
            EnsurePersistentSettingsFolder(settingsRoot);
            EnsureWindowsRegistration(launcherDirectory, settingsRoot, launcherPath, startupPath);
            // Run under the startup executable name, the launcher only refreshes registration and
            // the settings folder and never opens the app.
            if (string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "LogiGHUBStartup", StringComparison.OrdinalIgnoreCase))
            {
                ReadableLog.Record(logFile, "완료", "현재 PC의 시작 등록과 로그 폴더 준비를 확인했습니다. G HUB 화면은 실행하지 않았습니다.", "Startup registration and settings verification completed.");
                return 0;
            }
            // Only a single --register or --ensure-registration argument stops here; any other
            // arguments are passed through to the app unchanged.
            if (args.Length == 1 && (string.Equals(args[0], "--register", StringComparison.OrdinalIgnoreCase) || string.Equals(args[0], "--ensure-registration", StringComparison.OrdinalIgnoreCase)))
            {
                ReadableLog.Record(logFile, "완료", "현재 PC의 등록 갱신을 마쳤습니다. 서버 저장이나 장치 동작 결과가 아닙니다.", "Registration verification completed.");
                return 0;
            }
            // The hash is taken before launch so that after exit a changed executable can be told
            // apart from an unchanged one; without it no update is ever packaged.
            var beforeHash = Hash(executablePath);
            var startInfo = new ProcessStartInfo { FileName = executablePath, WorkingDirectory = launcherDirectory, UseShellExecute = false };
            foreach (var arg in args)
                startInfo.ArgumentList.Add(arg);
            step = "G HUB 프로세스 실행";
            ReadableLog.Record(logFile, "요청", "G HUB 프로세스 실행을 요청합니다.");
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("LogiGHUB 프로세스를 시작하지 못했습니다.");
            ReadableLog.Record(logFile, "진행", "G HUB 프로세스 시작을 확인했습니다. 화면 표시와 장치 동작은 확인되지 않았습니다.");
            process.WaitForExit();
            ReadableLog.ProcessExited(logFile, "G HUB", process.ExitCode, "App=" + executablePath);
            step = "G HUB 업데이트 검사 및 ZIP 생성";
            HandleCompletedManualUpdate(launcherDirectory, appRoot, executablePath, beforeHash, logFile);
            return process.ExitCode;
        }
        catch (Exception exception)
        {
            ReadableLog.Show(ReadableLog.Failure(logFile, step, exception), "G HUB 실행 기록", true);
            return 1;
        }
    }

    private static string ResolveTargetExecutable(string launcherDirectory)
    {
        var manifest = Path.Combine(launcherDirectory, "LauncherManifest.txt");
        if (File.Exists(manifest))
        {
            foreach (var line in File.ReadAllLines(manifest))
            {
                if (line.StartsWith("TargetExecutable=", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first TargetExecutable line with a non-blank value counts; a
                    // relative value is resolved against the launcher folder, not the working
                    // directory.
                    var value = line["TargetExecutable=".Length..].Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                        return Path.IsPathRooted(value) ? value : Path.Combine(launcherDirectory, value);
                }
            }
        }
        // With no manifest or no usable entry, lghub.exe beside the launcher is the default.
        return Path.Combine(launcherDirectory, "lghub.exe");
    }

    private static void HandleCompletedManualUpdate(string launcherDirectory, string appRoot, string executablePath, string beforeHash, string logFile)
    {
        var afterHash = Hash(executablePath);
        if (string.Equals(afterHash, beforeHash, StringComparison.OrdinalIgnoreCase))
        {
            ReadableLog.Record(logFile, "확인대기", "실행 전후 G HUB 파일 변경을 감지하지 못했습니다. 다른 서비스와 업데이트 수행 여부는 확인되지 않았습니다.");
            return;
        }
        ReadableLog.Record(logFile, "변경감지", "G HUB 실행 파일 변경을 감지했습니다. 서명 검사와 ZIP 생성은 아직 완료되지 않았습니다.");
        var version = ReadVersion(executablePath);
        // Signature checking happens before any metadata or ZIP is written, so a failure here
        // leaves neither behind.
        VerifySignedExecutable(executablePath);
        var metadata = $"Product=LogiGHUB\nArchitecture=x64\nProductVersion={version}\nFileVersion={version}\nUpdateMethod=manual\nUpdatedExecutableSHA256={afterHash}\n";
        File.WriteAllText(Path.Combine(launcherDirectory, "PORTABLE-VERSION.txt"), metadata, new UTF8Encoding(false));
        // Packages go to a releases folder beside appRoot, or inside appRoot when it has no
        // parent.
        var releaseRoot = Path.Combine(Directory.GetParent(appRoot)?.FullName ?? appRoot, "releases", "LogiGHUB");
        Directory.CreateDirectory(releaseRoot);
        // The second-resolution timestamp keeps repeated packages of one version from colliding,
        // since Create mode fails on an existing file.
        var packagePath = Path.Combine(releaseRoot, $"LogiGHUBPortable-{version}-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        using (var zip = ZipFile.Open(packagePath, ZipArchiveMode.Create))
        {
            foreach (var file in Directory.EnumerateFiles(launcherDirectory, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(launcherDirectory, file);
                // The version file is written into the launcher folder but left out of the
                // archive; every other file under it is packed below a LogiGHUB root folder.
                if (!string.Equals(relative, "PORTABLE-VERSION.txt", StringComparison.OrdinalIgnoreCase))
                    zip.CreateEntryFromFile(file, Path.Combine("LogiGHUB", relative), CompressionLevel.Optimal);
            }
        }
        ReadableLog.Record(logFile, "완료", "G HUB 파일 변경 후 서명 검사를 통과하고 로컬 ZIP을 생성했습니다. 확인 버전: " + version + ". 서버 게시·다른 PC 적용은 확인되지 않았습니다.", $"Manual update packaged. Version={version}; Package={packagePath}; SHA256={afterHash}");
    }

    private static string ReadVersion(string executablePath)
    {
        var version = FileVersionInfo.GetVersionInfo(executablePath);
        var parts = new[] { version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart };
        return parts.All(value => value >= 0) ? string.Join(".", parts.Select(value => value.ToString(System.Globalization.CultureInfo.InvariantCulture))) : "0.0.0.0";
    }
    private static void VerifySignedExecutable(string executablePath)
    {
        // 변경 후 결과가 유효하지 않으면 안내용 ZIP을 만들지 않음
        try
        {
            // CreateFromSignedFile throws for an unsigned file; that and a failed chain build both
            // end up in the wrapping exception below.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(executablePath));
            using var chain = new X509Chain();
            if (!chain.Build(certificate))
                throw new InvalidOperationException("업데이트된 실행 파일의 인증서 신뢰 검증에 실패했습니다.");
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("LogiGHUB 실행 파일 서명을 확인할 수 없습니다.", exception);
        }
    }
    private static string Hash(string path) { using var stream=File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)); }
    private static void EnsurePersistentSettingsFolder(string path) => Directory.CreateDirectory(path);

    private static void EnsureWindowsRegistration(string launcherDirectory, string settingsDirectory, string launcherPath, string startupPath)
    {
        var quotedLauncher = "\"" + launcherPath + "\"";
        var icon=quotedLauncher+",0";
        // The %1 placeholder lets the shell pass an opened file's path as the single argument.
        var open="\""+launcherPath+"\" \"%1\"";
        var startup="\""+startupPath+"\"";
        using(var app=Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\LogiGHUBLauncher.exe"))
        {
            app.SetValue("FriendlyAppName","TorvaRix Logitech G HUB");
            using(var command=app.CreateSubKey(@"shell\open\command")) command.SetValue(null,open);
        }
        using(var applications=Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications")) applications.SetValue("TorvaRix Logitech G HUB",@"Software\TorvaRix\LogiGHUB\Capabilities");
        using(var capabilities=Registry.CurrentUser.CreateSubKey(@"Software\TorvaRix\LogiGHUB\Capabilities"))
        { capabilities.SetValue("ApplicationName","TorvaRix Logitech G HUB"); capabilities.SetValue("ApplicationDescription","TorvaRix portable LogiGHUB"); capabilities.SetValue("ApplicationIcon",icon); }
        // This Run entry starts the startup executable at logon, which takes the registration-only
        // path in Main.
        using(var run=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) run.SetValue("TorvaRixLogiGHUBRegistration",startup);
        using var key=Registry.CurrentUser.CreateSubKey(@"Software\TorvaRix\LogiGHUB");
        key.SetValue("InstallDirectory",launcherDirectory); key.SetValue("SettingsDirectory",settingsDirectory); key.SetValue("LauncherVersion","1.0.0");
    }
}
