using System.Runtime.InteropServices;

namespace TorvaRix.PortableDisplay;

internal sealed record LogEntry(DateTimeOffset Time, string State, string Message, string Detail)
{
    public DateTimeOffset Time { get; } = Time;

    public string State { get; } = State;

    internal string Body => ReadableLog.Header(Time) + "\n" + ReadableLog.Line(Time, State, Message);

    /// <summary>
    /// Always uses a fixed +09:00 offset with invariant culture, e.g. 2024-01-02 03:04:05.006
    /// +09:00 | state | message | detail.
    /// </summary>
    internal string Technical =>
        Time.ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-dd HH:mm:ss.fff zzz", System.Globalization.CultureInfo.InvariantCulture)
        + " | " + State + " | " + Message + " | " + Detail;
}

internal static partial class ReadableLog
{
    private static readonly object Gate = new object();
    /// <summary>
    /// Keys compare case-insensitively, so paths differing only in letter case share one entry.
    /// </summary>
    private static readonly Dictionary<string, DateOnly> LastDate = new Dictionary<string, DateOnly>(StringComparer.OrdinalIgnoreCase);

    internal static string Header(DateTimeOffset time)
    {
        var local = time.ToOffset(TimeSpan.FromHours(9));
        return $"{local.Year}년 {local.Month}월 {local.Day}일 · 한국 시간";
    }

    internal static string Line(DateTimeOffset time, string state, string message)
    {
        var local = time.ToOffset(TimeSpan.FromHours(9));
        // Converts to a 12-hour clock: hour 0 shows as 12 AM and 13 as 1 PM; minutes and seconds
        // are zero-padded.
        var hour = local.Hour % 12; if (hour == 0) hour = 12;
        return $"{(local.Hour < 12 ? "오전" : "오후")} {hour}:{local.Minute:00}:{local.Second:00} | {state} | {message}";
    }

    internal static string Redact(string value)
    {
        // Masking runs in order: bearer values, quoted key values, unquoted key values, then
        // user:password in URLs.
        var sanitized = System.Text.RegularExpressions.Regex.Replace(value, "(?i)(bearer\\s+)\\S+", "$1[가림]");
        // The backreference requires the closing quote to match the opening one, so only the
        // quoted content is replaced.
        sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, "(?i)([\"']?(?:access[_-]?token|refresh[_-]?token|token|password|passwd|secret|api[_-]?key)[\"']?\\s*[=:]\\s*)([\"'])(.*?)\\2", "$1$2[가림]$2");
        sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, "(?i)((?:access[_-]?token|refresh[_-]?token|token|password|passwd|secret|api[_-]?key)\\s*[=:]\\s*[\"']?)[^\\s,;\"']+", "$1[가림]");
        sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, "(?i)(https?://)[^\\s/@]+:[^\\s/@]+@", "$1[가림]@");
        // Text over 4096 characters is cut at 4096 and marked, so a long detail cannot bloat the
        // log.
        return sanitized.Length <= 4096 ? sanitized : sanitized[..4096] + "\n[상세 길이 제한]";
    }

    internal static LogEntry ProcessExited(string logFile, string displayName, int exitCode, string detail = "", DateTimeOffset? time = null)
    {
        // A zero exit code is logged only as awaiting confirmation, because process exit does not
        // prove the feature worked.
        var state = exitCode == 0 ? "확인대기" : "실패";
        var message = exitCode == 0
            ? displayName + " 프로세스 종료를 확인했습니다. 실제 기능 완료 여부는 확인되지 않았습니다."
            : displayName + " 프로세스가 오류 코드로 종료됐습니다. 실제 작업 결과는 확인되지 않았습니다. 본체 화면과 상세 기록을 확인하세요.";
        return Record(logFile, state, message, $"ExitCode={exitCode}; {detail}", time);
    }

    internal static LogEntry Failure(string logFile, string step, Exception exception, DateTimeOffset? time = null)
    {
        // Arm order matters: FileNotFoundException derives from IOException and would otherwise
        // get the general I/O hint.
        var hint = exception switch
        {
            FileNotFoundException => "필요한 파일을 찾지 못했습니다. 배포 파일 구성을 확인하세요.",
            UnauthorizedAccessException => "파일 또는 등록 작업의 접근 권한이 거절됐습니다. 해당 폴더와 계정 권한을 확인하세요.",
            IOException => "파일 읽기 또는 쓰기를 수행하지 못했습니다. 사용 중인 파일과 저장 공간을 확인하세요.",
            _ => "이 단계를 완료하지 못했습니다. 자세히 보기의 원인을 확인한 뒤 필요한 파일·권한을 확인하세요."
        };
        return Record(logFile, "실패", step + " 실패. " + hint + " 실제 목표 완료 여부는 확인되지 않았습니다.", exception.GetType().Name + ": " + exception.Message + "; Log=" + logFile, time);
    }

    internal static void Show(LogEntry entry, string caption, bool error)
    {
        var detail = entry.Body + "\n\n자세히 보기: 예 · 닫기: 아니요";
        // Flags 0x10 and 0x40 pick the error or information icon, 0x4 adds Yes/No buttons, and a
        // return of 6 means Yes, which opens the technical details.
        if (MessageBoxW(IntPtr.Zero, detail, caption, (uint)((error ? 0x10 : 0x40) | 0x4)) == 6)
            MessageBoxW(IntPtr.Zero, entry.Body + "\n\n자세히 보기\n" + entry.Technical, caption + " · 자세히 보기", (uint)(error ? 0x10 : 0x40));
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hwnd, string text, string caption, uint type);
}
