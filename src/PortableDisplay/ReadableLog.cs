/*
 * Writes human-readable log entries stamped in Korean time (fixed UTC+9) and shows them in message
 * boxes. Record is the single writer: it redacts the detail, adds a date header when the day
 * changes for that file, and appends under a lock. ProcessExited and Failure choose a state and
 * message, then delegate to Record, and Show displays the returned entry.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace TorvaRix.PortableDisplay;

internal static class ReadableLog
{
    private const int MaxDetailLength = 4096;
    private static readonly object Gate = new();
    /// <summary>
    /// Holds the last header date per log path in memory only, so each new process writes a header
    /// again before its first line, even if the file already has one for that day.
    /// </summary>
    private static readonly Dictionary<string, DateOnly> LastDate = new(StringComparer.OrdinalIgnoreCase);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    internal static string Header(DateTimeOffset time)
    {
        var local = time.ToOffset(TimeSpan.FromHours(9));
        return $"{local.Year}년 {local.Month}월 {local.Day}일 · 한국 시간";
    }

    /// <summary>
    /// Uses a twelve-hour clock: hour 0 shows as 12 with the morning marker and hour 13 as 1 with
    /// the afternoon marker, so 13:07:05 at UTC+9 gives 1:07:05.
    /// </summary>
    internal static string Line(DateTimeOffset time, string state, string message)
    {
        var local = time.ToOffset(TimeSpan.FromHours(9));
        var period = local.Hour < 12 ? "오전" : "오후";
        var hour = local.Hour % 12;
        if (hour == 0) hour = 12;
        return $"{period} {hour}:{local.Minute:00}:{local.Second:00} | {state} | {message}";
    }

    internal static string Redact(string detail)
    {
        var redacted = Regex.Replace(detail, @"(?i)(bearer\s+)\S+", "$1[가림]");
        redacted = Regex.Replace(redacted,
            @"(?i)([""']?(?:access[_-]?token|refresh[_-]?token|token|password|passwd|secret|api[_-]?key)[""']?\s*[=:]\s*)([""'])(.*?)\2",
            "$1$2[가림]$2");
        redacted = Regex.Replace(redacted,
            @"(?i)((?:access[_-]?token|refresh[_-]?token|token|password|passwd|secret|api[_-]?key)\s*[=:]\s*[""']?)[^\s,;""']+",
            "$1[가림]");
        redacted = Regex.Replace(redacted, @"(?i)(https?://)[^\s/@]+:[^\s/@]+@", "$1[가림]@");
        return redacted.Length <= MaxDetailLength ? redacted : redacted[..MaxDetailLength] + "\n[상세 길이 제한]";
    }

    /// <summary>
    /// Appends one entry in UTF-8 without BOM. The date header is written before the first line of
    /// each Korean-time day per log file, and a non-empty detail follows redacted and indented.
    /// </summary>
    internal static LogEntry Record(
        string path,
        string state,
        string message,
        string detail = "",
        DateTimeOffset? time = null)
    {
        var entry = new LogEntry(time ?? DateTimeOffset.Now, state, message, Redact(detail));
        // The first call comes before any log folder exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The lock keeps the header check, the dictionary update and the append together, so
        // concurrent calls within one process cannot interleave lines or duplicate headers.
        lock (Gate)
        {
            var text = new StringBuilder();
            var date = DateOnly.FromDateTime(entry.Time.ToOffset(TimeSpan.FromHours(9)).DateTime);
            if (!LastDate.TryGetValue(path, out var last) || last != date)
            {
                text.Append(Header(entry.Time)).Append('\n');
                LastDate[path] = date;
            }
            text.Append(Line(entry.Time, state, message)).Append('\n');
            // This tests the unredacted detail but writes the redacted one.
            if (detail.Length > 0)
            {
                text.Append("  ").Append(entry.Detail).Append('\n');
            }
            File.AppendAllText(path, text.ToString(), new UTF8Encoding(false));
        }
        return entry;
    }

    internal static LogEntry ProcessExited(
        string path,
        string product,
        int exitCode,
        string detail = "",
        DateTimeOffset? time = null)
    {
        // The detail always starts with ExitCode=, so a detail line is written even when the
        // caller passes none. Exit code 0 maps to a pending-check state and any other code to
        // failure.
        return Record(path,
            exitCode == 0 ? "확인대기" : "실패",
            exitCode == 0
                ? $"{product} 프로세스 종료를 확인했습니다. 실제 기능 완료 여부는 확인되지 않았습니다."
                : $"{product} 프로세스가 오류 코드로 종료됐습니다. 실제 작업 결과는 확인되지 않았습니다. 본체 화면과 상세 기록을 확인하세요.",
            $"ExitCode={exitCode}; {detail}",
            time);
    }

    internal static LogEntry Failure(
        string path,
        string operation,
        Exception error,
        DateTimeOffset? time = null)
    {
        // FileNotFoundException derives from IOException, so its arm must stay above the
        // IOException arm; any exception that matches no arm gets the generic cause.
        var cause = error switch
        {
            FileNotFoundException => "필요한 파일을 찾지 못했습니다. 배포 파일 구성을 확인하세요.",
            UnauthorizedAccessException => "파일 또는 등록 작업의 접근 권한이 거절됐습니다. 해당 폴더와 계정 권한을 확인하세요.",
            InvalidDataException => "입력 파일의 형식이 올바르지 않습니다. 원본을 보존하고 자세히 보기에서 해당 파일을 확인하세요.",
            IOException => "파일 읽기 또는 쓰기를 수행하지 못했습니다. 사용 중인 파일과 저장 공간을 확인하세요.",
            _ => "이 단계를 완료하지 못했습니다. 자세히 보기의 원인을 확인한 뒤 필요한 파일·권한을 확인하세요.",
        };
        return Record(path, "실패", $"{operation} 실패. {cause} 실제 목표 완료 여부는 확인되지 않았습니다.",
            $"{error.GetType().Name}: {error.Message}; Log={path}", time);
    }

    /// <summary>
    /// Shows a Yes/No box with an error or information icon. Only Yes (return value 6) opens a
    /// second box with the technical text, and that box's result is ignored.
    /// </summary>
    internal static void Show(LogEntry entry, string title, bool error)
    {
        const uint yesNo = 0x00000004;
        const uint information = 0x00000040;
        const uint danger = 0x00000010;
        const int yesButton = 6;
        var first = error ? danger : information;
        var detailsChoice = MessageBoxW(
            nint.Zero,
            entry.Body + "\n\n자세히 보기: 예 · 닫기: 아니요",
            title,
            first | yesNo);
        if (detailsChoice == yesButton)
        {
            MessageBoxW(
                nint.Zero,
                entry.Body + "\n\n자세히 보기\n" + entry.Technical,
                title + " · 자세히 보기",
                error ? danger : information);
        }
    }
}
