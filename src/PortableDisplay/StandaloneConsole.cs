using System.Runtime.InteropServices;
using System.Text;

namespace TorvaRix.PortableDisplay;

/// <summary>
/// Asks for the standalone options in a console window and saves them to the standalone options
/// file. The launcher is a WinExe, so the window is opened here and freed before returning:
/// closing it later cannot end the launcher while the vendor program runs.
/// </summary>
internal static class StandaloneConsole
{
    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    [DllImport("kernel32.dll")]
    private static extern bool FreeConsole();

    /// <summary>
    /// Returns whether the product should start now. A malformed existing options file throws
    /// before anything is rewritten.
    /// </summary>
    internal static bool Open(string applicationDirectory, string product)
    {
        AllocConsole();
        try
        {
            var paths = ProductPaths.Load(applicationDirectory, product, standalone: true);
            Console.WriteLine($"{product} 독립 실행 설정");
            Console.WriteLine($"데이터 폴더: {paths.Data}");
            Console.WriteLine($"로그 폴더: {paths.Logs}");
            var register = Ask("실행할 때마다 현재 사용자 Windows 등록을 갱신할까요?", paths.Options.RegisterOnLaunch);
            var legacy = Ask("기존 Settings 폴더의 설정을 사용할까요?", paths.Options.UseLegacySettings);
            Directory.CreateDirectory(Path.GetDirectoryName(paths.OptionsFile)!);
            File.WriteAllText(paths.OptionsFile, $"RegisterOnLaunch={(register ? "true" : "false")}\nUseLegacySettings={(legacy ? "true" : "false")}\n", new UTF8Encoding(false));
            Console.WriteLine($"설정을 저장했습니다: {paths.OptionsFile}");
            return Ask($"지금 {product}을(를) 실행할까요?", true);
        }
        finally
        {
            FreeConsole();
        }
    }

    /// <summary>
    /// y or n; Enter or the end of input keeps the current value.
    /// </summary>
    private static bool Ask(string question, bool current)
    {
        Console.Write($"{question} (y/n, Enter: {(current ? "y" : "n")}) ");
        var answer = Console.ReadLine()?.Trim();
        return string.IsNullOrEmpty(answer) ? current : answer.Equals("y", StringComparison.OrdinalIgnoreCase);
    }
}
