/*
 * Runs the built launcher end to end against a fresh temporary root. The constructor copies the
 * launcher build output into the app folder under Apps, so the legacy settings folder is
 * Apps/Settings beside it. Each test writes a shell script where the vendor executable is
 * expected. It then starts a launcher host with redirected streams and checks the exit code, logs,
 * registry value files, options files and release folder. Environment variables set per process
 * keep registry writes and certificate trust inside the root, and Dispose removes the root.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TorvaRix.LogiGHUBLauncher.Tests;

/// <summary>
/// Runs the built launcher as a process in its own <root>/Apps/LogiGHUB, with the registry stand-in
/// inside the temporary root and a vendor script written by the test.
/// </summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own root and a clean app
    /// copy.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("launcher-jobs-").FullName;
    private readonly string app;
    private readonly string registry;

    public JobTests()
    {
        app = Path.Combine(root, "Apps", "LogiGHUB");
        registry = Path.Combine(root, "registry");
        // Single throws unless exactly one LauncherOutput metadata entry exists. Its value is the
        // build folder whose top-level files are copied.
        var output = typeof(JobTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "LauncherOutput").Value!;
        Directory.CreateDirectory(app);
        foreach (var file in Directory.EnumerateFiles(output))
        {
            File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
        }
    }

    /// <summary>
    /// Recursive delete, because tests leave nested folders such as Standalone, registry and
    /// releases under the root.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// In normal mode ProductPaths.Load sets Logs to the legacy folder, so this is where the normal
    /// host logs.
    /// </summary>
    private string LegacyLog => Path.Combine(root, "Apps", "Settings", "LogiGHUB", "LogiGHUBLauncher.log");

    /// <summary>
    /// The default name is the file the launcher starts when the manifest gives no
    /// TargetExecutable. Inside the script "$0" is its own path, so touch "$0.ran" proves it ran,
    /// and cp over "$0" replaces the executable as an update would.
    /// </summary>
    private void Vendor(string body, string name = "lghub.exe")
    {
        var path = Path.Combine(app, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// Input is written and stdin closed at once, so any prompt past the given answers reads end of
    /// input and keeps its current value.
    /// </summary>
    private (int ExitCode, string Output, string Error) Run(string input, string host, params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(app, host))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in args) info.ArgumentList.Add(argument);
        // Registry keys become folders with values.txt files under this path, so tests can assert
        // that nothing was registered by checking the folder is absent.
        info.Environment["REGISTRY_STAND_IN"] = registry;
        // Trusting only the test signer's certificate file lets SignedUpdate's output verify while
        // unsigned or altered files do not.
        info.Environment["SSL_CERT_FILE"] = Path.Combine(root, "signer.pem");
        using var process = Process.Start(info)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Stderr is drained asynchronously while stdout is read, so a child that fills one pipe
        // cannot block on it while the test waits on the other.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    /// <summary>
    /// The normal host with no input, so any prompt falls back to its current value.
    /// </summary>
    private (int ExitCode, string Output, string Error) Launch(params string[] args) => Run("", "LogiGHUBLauncher", args);

    /// <summary>
    /// Writes the update as the stand-ins read a signed file: a script holding its signer's self-signed
    /// certificate, then a CMS signature by openssl over both; the signer is trusted through SSL_CERT_FILE.
    /// </summary>
    private string SignedUpdate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Launcher Test Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Validity from a day before to a day after now keeps the certificate valid despite clock
        // skew during the run.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        File.WriteAllText(Path.Combine(root, "signer.pem"), certificate.ExportCertificatePem());
        File.WriteAllText(Path.Combine(root, "signer.key"), key.ExportPkcs8PrivateKeyPem());
        var update = Path.Combine(root, "update.bin");
        // The certificate PEM is in the file before signing, so the signature covers the script
        // and its embedded signer.
        File.WriteAllText(update, "#!/bin/sh\nexit 0\n" + certificate.ExportCertificatePem() + "\n");
        // -binary signs the bytes unchanged, with no line-ending translation that would break a
        // later byte-for-byte check.
        using var openssl = Process.Start("openssl", ["cms", "-sign", "-binary", "-in", update, "-signer", Path.Combine(root, "signer.pem"),
            "-inkey", Path.Combine(root, "signer.key"), "-outform", "PEM", "-out", update + ".cms"]);
        openssl.WaitForExit();
        // The CMS PEM is appended after signing, so the signed content is everything before it.
        File.AppendAllText(update, File.ReadAllText(update + ".cms"));
        return update;
    }

    [Fact]
    public void LaunchPassesArgumentsAndReturnsTheVendorExitCode()
    {
        // Naming vendor.sh here shows the TargetExecutable entry overrides the default executable
        // name.
        File.WriteAllText(Path.Combine(app, "LauncherManifest.txt"), "TargetExecutable=vendor.sh\n");
        Vendor("for a in \"$@\"; do printf '%s\\n' \"$a\"; done\nexit 3", "vendor.sh");

        // "a b" arrives as one argument and the script prints one per line, so the expected output
        // proves arguments are neither split nor reordered.
        var (exitCode, output, _) = Launch("a b", "--x");

        // Exit code 3 from the script is returned unchanged and logged as a failure with
        // ExitCode=3.
        Assert.Equal(3, exitCode);
        Assert.Equal("a b\n--x\n", output);
        var log = File.ReadAllText(LegacyLog);
        Assert.Contains("| 시작 | G HUB 실행 준비를 시작했습니다.", log);
        Assert.Contains("| 실패 | G HUB 프로세스가 오류 코드로 종료됐습니다.", log);
        Assert.Contains("  ExitCode=3;", log);
    }

    [Fact]
    public void RegistrationWritesTheCurrentUserValuesOnlyWhenAskedFor()
    {
        File.WriteAllText(Path.Combine(app, "LauncherManifest.txt"), "RegisterOnLaunch=false\n");
        Vendor("exit 0");
        Assert.Equal(0, Launch().ExitCode);
        // With RegisterOnLaunch=false no key is written at all, so the registry folder is never
        // created.
        Assert.False(Directory.Exists(registry));

        File.Delete(Path.Combine(app, "lghub.exe"));
        // The vendor script is removed first, so exit 0 shows --register succeeds without needing
        // it.
        Assert.Equal(0, Launch("--register").ExitCode);
        var user = Path.Combine(registry, "HKEY_CURRENT_USER", "Software");
        // The Run value holds the quoted path of the startup host, not the launcher.
        Assert.Contains($"TorvaRixLogiGHUBRegistration=\"{Path.Combine(app, "LogiGHUBStartup.exe")}\"",
            File.ReadAllLines(Path.Combine(user, "Microsoft", "Windows", "CurrentVersion", "Run", "values.txt")));
        var values = File.ReadAllLines(Path.Combine(user, "TorvaRix", "LogiGHUB", "values.txt"));
        Assert.Contains("InstallDirectory=" + app, values);
        Assert.Contains("SettingsDirectory=" + Path.Combine(root, "Apps", "Settings", "LogiGHUB"), values);
    }

    [Fact]
    public void StartupMaintenanceRegistersWithoutLaunchingAndRefusesStandalone()
    {
        Vendor("touch \"$0.ran\"");

        // The startup host with no arguments registers but never runs the vendor script.
        Assert.Equal(0, Run("", "LogiGHUBStartup").ExitCode);
        Assert.False(File.Exists(Path.Combine(app, "lghub.exe.ran")));
        Assert.True(File.Exists(Path.Combine(registry, "HKEY_CURRENT_USER", "Software", "TorvaRix", "LogiGHUB", "values.txt")));

        // Standalone is refused with exit 1, and the reason goes to the legacy log because that
        // host keeps normal paths.
        Assert.Equal(1, Run("", "LogiGHUBStartup", "--standalone").ExitCode);
        Assert.Contains("시작 유지관리 EXE는 기존 경로를 유지합니다.", File.ReadAllText(LegacyLog));
    }

    [Fact]
    public void ManualUpdatePacksOnlyASignedChange()
    {
        // The vendor script replaces itself with the signed file, simulating a self-update during
        // the run.
        Vendor($"exec cp '{SignedUpdate()}' \"$0\"");

        Assert.Equal(0, Launch().ExitCode);

        // After a verified change the launcher records UpdateMethod=manual and packs exactly one
        // zip under root/releases.
        Assert.Contains("UpdateMethod=manual\n", File.ReadAllText(Path.Combine(app, "PORTABLE-VERSION.txt")));
        var package = Assert.Single(Directory.GetFiles(Path.Combine(root, "releases", "LogiGHUB")));
        Assert.Matches(@"LogiGHUBPortable-0\.0\.0\.0-\d{8}-\d{6}\.zip$", package);
        using (var archive = ZipFile.OpenRead(package))
        {
            // Every entry sits under the app folder name; the version file is left out of the
            // package.
            Assert.All(archive.Entries, e => Assert.StartsWith("LogiGHUB/", e.FullName));
            Assert.Contains(archive.Entries, e => e.FullName == "LogiGHUB/lghub.exe");
            Assert.DoesNotContain(archive.Entries, e => e.Name == "PORTABLE-VERSION.txt");
        }

        // Version file and releases are removed so the failing cases below start from the same
        // state.
        File.Delete(Path.Combine(app, "PORTABLE-VERSION.txt"));
        Directory.Delete(Path.Combine(root, "releases"), true);
        // A change after signing keeps the trusted certificate but no longer matches the signature.
        var altered = Path.Combine(root, "altered.bin");
        File.WriteAllText(altered, File.ReadAllText(SignedUpdate()).Replace("exit 0", "exit 1"));
        // Two rejected cases: plain unsigned bytes, and a signed file changed after signing. Each
        // must exit 1 and create neither a version file nor a package.
        foreach (var body in new[] { "printf 'not signed' > \"$0\"", $"exec cp '{altered}' \"$0\"" })
        {
            Vendor(body);
            Assert.Equal(1, Launch().ExitCode);
            Assert.False(File.Exists(Path.Combine(app, "PORTABLE-VERSION.txt")));
            Assert.False(Directory.Exists(Path.Combine(root, "releases")));
        }
        Assert.Contains("LogiGHUB 실행 파일 서명을 확인할 수 없습니다.", File.ReadAllText(LegacyLog));
    }

    [Fact]
    public void StandaloneKeepsItsFilesAndNeverRegistersOrPacks()
    {
        Vendor($"exec cp '{SignedUpdate()}' \"$0\"");

        // Standalone mode writes its log and data under app/Standalone. It creates no Settings
        // folder or registry keys, and it does not pack even a signed change.
        Assert.Equal(0, Launch("--standalone").ExitCode);

        Assert.Contains("독립 모드에서는 자동 배포 ZIP을 만들지 않습니다.", File.ReadAllText(Path.Combine(app, "Standalone", "Logs", "LogiGHUBLauncher.log")));
        Assert.True(Directory.Exists(Path.Combine(app, "Standalone", "Data")));
        Assert.False(Directory.Exists(Path.Combine(root, "Apps", "Settings")));
        Assert.False(Directory.Exists(registry));
        Assert.False(Directory.Exists(Path.Combine(root, "releases")));
        Assert.False(File.Exists(Path.Combine(app, "PORTABLE-VERSION.txt")));
    }

    [Fact]
    public void SettingsConsoleSavesAnswersAndStartsOnlyWhenAsked()
    {
        Vendor("touch \"$0.ran\"");

        // Answers trace as: y sets RegisterOnLaunch true; the empty line keeps UseLegacySettings
        // at its default false; n declines to start the vendor.
        var (exitCode, output, _) = Run("y\n\nn\n", "LogiGHUBLauncher", "--settings");

        Assert.Equal(0, exitCode);
        Assert.Contains(Path.Combine(app, "Standalone", "Data"), output);
        // The saved file uses \n line endings and lowercase booleans regardless of the answers'
        // form.
        Assert.Equal("RegisterOnLaunch=true\nUseLegacySettings=false\n", File.ReadAllText(Path.Combine(app, "Standalone", "LauncherManifest.txt")));
        Assert.False(File.Exists(Path.Combine(app, "lghub.exe.ran")));
    }

    [Fact]
    public void MalformedOptionsAreRefusedAndReportedWithDetailsOnYes()
    {
        // The value maybe is not a boolean, so options parsing fails before any registry write or
        // vendor start.
        File.WriteAllText(Path.Combine(app, "LauncherManifest.txt"), "RegisterOnLaunch=maybe\n");
        Vendor("touch \"$0.ran\"");

        // The y answers the prompt to show details, which puts the detailed record on stderr.
        var (exitCode, _, error) = Run("y\n", "LogiGHUBLauncher");

        Assert.Equal(1, exitCode);
        Assert.Contains("입력 파일의 형식이 올바르지 않습니다.", File.ReadAllText(LegacyLog));
        Assert.Contains("[G HUB 실행 기록 · 자세히 보기]", error);
        Assert.Contains("| InvalidDataException: 실행 설정 값은 true 또는 false여야 합니다.", error);
        Assert.False(Directory.Exists(registry));
        Assert.False(File.Exists(Path.Combine(app, "lghub.exe.ran")));
    }
}
