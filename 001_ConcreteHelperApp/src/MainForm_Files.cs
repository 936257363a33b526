/*
 * Handles the main window's project files: new, open, save and save-as, files dropped on the
 * window, the bundled sample and the manual. Every path that replaces the open project first calls
 * ConfirmDiscard, which may run Save, so unsaved edits are offered a save before SetProject swaps
 * in the new project. Load and save errors are caught and shown in a warning box, and the current
 * project stays in place. A success is reported in the status hint.
 */
using ConcreteHelper.App.Import;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App;

// MainForm のうち物件ファイルの新規作成・開く・保存、ドロップ、サンプルと説明書を担う部分。
public sealed partial class MainForm
{
    /// <summary>
    /// Both paths are relative; OpenManual combines the manual's path with the application's base
    /// directory.
    /// </summary>
    private const string SampleFile = "Samples/sample.chp";
    private const string ManualFile = "Docs/manual.html";

    /// <summary>Opens a project file; on failure the message shows and the open project stays.</summary>
    private void OpenPath(string path)
    {
        try
        {
            SetProject(ProjectFile.Load(path));
            SetHint($"開きました: {path}");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"物件ファイルを開けませんでした。\n{path}\n\n{ex.Message}", "開く",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void NewFile()
    {
        if (ConfirmDiscard()) SetProject(new ConcreteProject());
    }

    private void OpenFile()
    {
        if (!ConfirmDiscard()) return;
        using var dialog = new OpenFileDialog { Title = "物件ファイルを開く", Filter = ConcreteProject.Filter };
        if (dialog.ShowDialog(this) == DialogResult.OK) OpenPath(dialog.FileName);
    }

    /// <summary>Saves to the project's file, asking for a name when it has none; false when not saved.</summary>
    private bool Save() => _project.Path is { } path ? SaveTo(path) : SaveAs();

    private bool SaveAs()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "名前を付けて保存",
            Filter = ConcreteProject.Filter,
            DefaultExt = ConcreteProject.Extension.TrimStart('.'),
            FileName = Path.GetFileNameWithoutExtension(_project.Path) ?? _project.DisplayName,
        };
        // A project that has been saved before starts the dialog in its own folder; a new one
        // keeps the dialog's default folder.
        if (_project.Path is { } old) dialog.InitialDirectory = Path.GetDirectoryName(old);
        // SaveTo runs only after the user confirms the dialog, so cancelling returns false without
        // writing anything.
        return dialog.ShowDialog(this) == DialogResult.OK && SaveTo(dialog.FileName);
    }

    private bool SaveTo(string path)
    {
        try
        {
            ProjectFile.Save(_project, path);
            UpdateTitle();
            SetHint($"保存しました: {path}");
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"保存できませんでした。\n{path}\n\n{ex.Message}", "保存",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>Asks whether to save a changed project; false when the user cancels or the save fails.</summary>
    private bool ConfirmDiscard()
    {
        if (!_project.Dirty) return true;
        var answer = MessageBox.Show(this, $"「{_project.DisplayName}」は変更されています。保存しますか？", "確認",
            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Yes returns whatever Save returns, which is false if its dialog is cancelled or writing
        // fails. No returns true so the changes are discarded. Cancel, or closing the box, returns
        // false.
        return answer == DialogResult.Yes ? Save() : answer == DialogResult.No;
    }

    /// <summary>A dropped .chp opens as the project; dropped PDFs are added as drawings.</summary>
    private void OpenDropped(string[] paths)
    {
        bool Is(string p, string ext) => string.Equals(Path.GetExtension(p), ext, StringComparison.OrdinalIgnoreCase);
        // Only the first project file among the dropped paths is opened; any further project files
        // are ignored.
        if (paths.FirstOrDefault(p => Is(p, ConcreteProject.Extension)) is { } project)
        {
            // Cancelling here also returns before the dropped PDFs are handled.
            if (!ConfirmDiscard()) return;
            OpenPath(project);
        }
        var pdfs = paths.Where(p => Is(p, ".pdf")).ToList();
        if (pdfs.Count > 0) AddPdfFiles(pdfs);
    }

    /// <summary>
    /// Returns an empty array when the drag carries no file list, so callers can loop without a
    /// null check.
    /// </summary>
    private static string[] DroppedFiles(DragEventArgs e) => e.Data?.GetData(DataFormats.FileDrop) as string[] ?? [];

    /// <summary>Copies the bundled sample into the documents folder and opens the copy.</summary>
    private void OpenSample()
    {
        if (!ConfirmDiscard()) return;
        var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "サンプル物件" + ConcreteProject.Extension);
        try
        {
            // Creating the folder first lets the copy succeed when the documents folder does not
            // exist yet. If either step throws, the sample is not opened.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            CopyBundledFile(SampleFile, target);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"サンプル物件を用意できませんでした。\n{target}\n\n{ex.Message}", "サンプル物件",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        OpenPath(target);
    }

    /// <summary>
    /// The manual is looked for under the executable's folder and handed to the system viewer.
    /// </summary>
    private void OpenManual() => OpenWithShell(Path.Combine(AppContext.BaseDirectory, ManualFile));
}
