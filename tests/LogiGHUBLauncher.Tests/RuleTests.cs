/*
 * Checks the launcher's rules directly, without starting processes. It covers options and target
 * parsing, Korean log line and header formats, redaction, failure hints, per-file log records and
 * the ProductPaths layout. File-touching tests work under a temporary root that Dispose deletes.
 */
using TorvaRix.PortableDisplay;

namespace TorvaRix.LogiGHUBLauncher.Tests;

public sealed class RuleTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("launcher-rules-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void LauncherOptionsParseReadsKeysAndRefusesMalformedLines()
    {
        // Empty text falls back to defaultRegistration for RegisterOnLaunch and false for
        // UseLegacySettings.
        Assert.Equal(new LauncherOptions(true, false), LauncherOptions.Parse("", defaultRegistration: true));
        // Lines starting with # or ; are skipped, keys match case-insensitively, spaces around =
        // and CRLF endings are trimmed, and the key Other is accepted without effect.
        Assert.Equal(new LauncherOptions(false, true), LauncherOptions.Parse("# comment\r\n; other\r\nregisteronlaunch = FALSE\r\nOther=x\r\nUseLegacySettings=true\r\n", defaultRegistration: true));
        // Refused in turn: a line without =, an empty key, a SettingsDirectory key, a repeat
        // differing only in case, and a value other than true or false.
        foreach (var text in new[] { "RegisterOnLaunch", "=true", "SettingsDirectory=D:\\x", "RegisterOnLaunch=true\nREGISTERONLAUNCH=false", "UseLegacySettings=yes" })
        {
            Assert.Throws<InvalidDataException>(() => LauncherOptions.Parse(text, defaultRegistration: false));
        }
    }

    [Fact]
    public void ReadTargetExecutableKeepsEqualsAndRefusesRepeatsAndBlanks()
    {
        // A commented-out entry is not read, so the result is null when no live TargetExecutable
        // line exists.
        Assert.Null(LauncherOptions.ReadTargetExecutable("# TargetExecutable=a.exe\nRegisterOnLaunch=true"));
        // Only the first = separates key from value, so "bin\a=b.exe" survives, with surrounding
        // spaces trimmed.
        Assert.Equal("bin\\a=b.exe", LauncherOptions.ReadTargetExecutable("targetexecutable = bin\\a=b.exe \r\n"));
        // Repeated keys, blank values and missing = all throw rather than picking one value.
        Assert.Throws<InvalidDataException>(() => LauncherOptions.ReadTargetExecutable("TargetExecutable=a.exe\nTargetExecutable=b.exe"));
        Assert.Throws<InvalidDataException>(() => LauncherOptions.ReadTargetExecutable("TargetExecutable=  "));
        Assert.Throws<InvalidDataException>(() => LauncherOptions.ReadTargetExecutable("TargetExecutable"));
    }

    [Fact]
    public void LinesUseTwelveHourKoreanTimeAndHeadersFollowTheKoreanDate()
    {
        // At 00:05:06 in +9 the twelve-hour clock shows 12 in the morning. Noon shows 12 in the
        // afternoon and 13:00 shows 1 without a leading zero.
        var midnight = new DateTimeOffset(2024, 3, 4, 0, 5, 6, TimeSpan.FromHours(9));
        Assert.Equal("오전 12:05:06 | 시작 | m", ReadableLog.Line(midnight, "시작", "m"));
        Assert.Equal("오후 12:05:06 | 시작 | m", ReadableLog.Line(midnight.AddHours(12), "시작", "m"));
        Assert.Equal("오후 1:05:06 | 시작 | m", ReadableLog.Line(midnight.AddHours(13), "시작", "m"));
        // 15:30 UTC on March 3 is already March 4 in Korea.
        Assert.Equal("2024년 3월 4일 · 한국 시간", ReadableLog.Header(new DateTimeOffset(2024, 3, 3, 15, 30, 0, TimeSpan.Zero)));
    }

    [Fact]
    public void RedactMasksSecretsAndCapsLength()
    {
        // Bearer tokens, quoted values (spaces included), key: and key= pairs, and URL credentials
        // are each replaced by the mask text.
        Assert.Equal("Authorization: Bearer [가림]", ReadableLog.Redact("Authorization: Bearer abc.def"));
        Assert.Equal("token=\"[가림]\" next", ReadableLog.Redact("token=\"a b\" next"));
        Assert.Equal("password: [가림], api_key=[가림]", ReadableLog.Redact("password: hunter2, api_key=k1"));
        Assert.Equal("https://[가림]@host/x", ReadableLog.Redact("https://user:pw@host/x"));
        // A 5000-character detail keeps its first 4096 characters plus a marker line.
        var capped = ReadableLog.Redact(new string('x', 5000));
        Assert.Equal(new string('x', 4096) + "\n[상세 길이 제한]", capped);
    }

    [Fact]
    public void FailureChoosesTheHintOfTheMostSpecificException()
    {
        // The path need not exist; these checks read only the returned message and detail.
        var log = Path.Combine(root, "failure.log");
        // The more specific FileNotFoundException and InvalidDataException get their own hints
        // instead of the general IOException one.
        Assert.Contains("필요한 파일을 찾지 못했습니다", ReadableLog.Failure(log, "단계", new FileNotFoundException("x")).Message);
        Assert.Contains("입력 파일의 형식이 올바르지 않습니다", ReadableLog.Failure(log, "단계", new InvalidDataException("x")).Message);
        var io = ReadableLog.Failure(log, "단계", new IOException("x"));
        Assert.StartsWith("단계 실패. 파일 읽기 또는 쓰기를 수행하지 못했습니다", io.Message);
        // Detail is the exception type name, its message, then the log path.
        Assert.Equal("IOException: x; Log=" + log, io.Detail);
    }

    [Fact]
    public void RecordWritesTheHeaderOncePerDayPerFileAndTheRedactedDetail()
    {
        // The first log sits in a folder that does not exist yet, so Record must create it.
        var first = Path.Combine(root, "new", "a.log");
        var second = Path.Combine(root, "b.log");
        var morning = new DateTimeOffset(2024, 3, 4, 9, 0, 0, TimeSpan.FromHours(9));
        var entry = ReadableLog.Record(first, "시작", "하나", "password=secret", morning);
        ReadableLog.Record(first, "진행", "둘", time: morning.AddHours(1));
        ReadableLog.Record(second, "진행", "셋", time: morning.AddHours(1));
        ReadableLog.Record(first, "완료", "넷", time: morning.AddDays(1));
        Assert.Equal("password=[가림]", entry.Detail);
        // One header per Korean day per file. The second entry adds none, and the next-day entry
        // adds a new header. The redacted detail follows its line, indented by two spaces.
        Assert.Equal(
            "2024년 3월 4일 · 한국 시간\n오전 9:00:00 | 시작 | 하나\n  password=[가림]\n오전 10:00:00 | 진행 | 둘\n"
            + "2024년 3월 5일 · 한국 시간\n오전 9:00:00 | 완료 | 넷\n",
            File.ReadAllText(first));
        Assert.Equal("2024년 3월 4일 · 한국 시간\n오전 10:00:00 | 진행 | 셋\n", File.ReadAllText(second));
        // The first byte is not 0xEF, so the file is written without a UTF-8 byte order mark.
        Assert.False(File.ReadAllBytes(second)[0] == 0xEF);
    }

    [Fact]
    public void ProductPathsSeparateNormalAndStandaloneFiles()
    {
        // The three launcher flags are dropped wherever they occur and the rest keep their order.
        Assert.Equal(new[] { "a b", "--register" }, ProductPaths.VendorArguments(new[] { "--standalone", "a b", "--settings", "--register", "--standalone-settings" }));
        Assert.True(ProductPaths.IsStandalone(new[] { "x", "--standalone-settings" }));
        // Flags match exactly: --settings alone is not standalone, and a differently cased flag is
        // ignored.
        Assert.False(ProductPaths.IsStandalone(new[] { "--settings", "--Standalone" }));

        var app = Path.Combine(root, "Apps", "LogiGHUB");
        var legacy = Path.Combine(root, "Apps", "Settings", "LogiGHUB");
        // No manifest exists in the root, and normal mode then registers by default with data and
        // logs both in the legacy folder.
        var normal = ProductPaths.Load(app, "LogiGHUB", standalone: false);
        Assert.Equal((legacy, legacy, true), (normal.Data, normal.Logs, normal.Options.RegisterOnLaunch));
        // Without a standalone options file, standalone mode keeps its own data and logs. It still
        // names the app folder's manifest as target and does not register.
        var standalone = ProductPaths.Load(app, "LogiGHUB", standalone: true);
        Assert.Equal(Path.Combine(app, "Standalone", "Data"), standalone.Data);
        Assert.Equal(Path.Combine(app, "Standalone", "Logs"), standalone.Logs);
        Assert.Equal(Path.Combine(app, "LauncherManifest.txt"), standalone.TargetManifest);
        Assert.False(standalone.Options.RegisterOnLaunch);
        // Passes because UseLegacySettings is false, so the legacy folder is not checked.
        standalone.CheckLegacyChoice();

        Directory.CreateDirectory(Path.Combine(app, "Standalone"));
        File.WriteAllText(Path.Combine(app, "Standalone", "LauncherManifest.txt"), "UseLegacySettings=true");
        var legacyChoice = ProductPaths.Load(app, "LogiGHUB", standalone: true);
        Assert.Equal(legacy, legacyChoice.Data);
        // Choosing legacy settings while that folder is missing throws with the path in the
        // message. Once the folder exists, the same check passes.
        Assert.Contains(legacy, Assert.Throws<DirectoryNotFoundException>(legacyChoice.CheckLegacyChoice).Message);
        Directory.CreateDirectory(legacy);
        legacyChoice.CheckLegacyChoice();
    }
}
