namespace ConcreteHelper.App;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm(FindOpenPath(args)));
    }

    /// <summary>起動引数のうちスイッチでない最初の既存ファイルを絶対パスで返す。</summary>
    private static string? FindOpenPath(string[] args)
    {
        foreach (var arg in args)
        {
            // Arguments starting with '/' or '-' are switches, unless they name a file (an absolute path
            // under Mono starts with '/').
            if ((arg.StartsWith("/") || arg.StartsWith("-")) && !File.Exists(arg)) continue;
            try
            {
                // A malformed path makes GetFullPath throw; the catch skips it and moves to the
                // next argument.
                if (File.Exists(arg)) return Path.GetFullPath(arg);
            }
            catch
            {
                // 不正なパスは読み飛ばす。
            }
        }
        // Null starts the form without opening a file.
        return null;
    }
}
