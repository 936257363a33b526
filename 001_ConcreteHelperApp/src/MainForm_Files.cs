namespace ConcreteHelper.App;

// Scaffold: owned by the project file work.
public sealed partial class MainForm
{
    private void OpenPath(string path) { }
    private void NewFile() { }
    private void OpenFile() { }
    private void Save() { }
    private void SaveAs() { }
    private bool ConfirmDiscard() => true;
    private void OpenDropped(string[] paths) { }
    private static string[] DroppedFiles(DragEventArgs e) => [];
    private void OpenSample() { }
    private void OpenManual() { }
}
