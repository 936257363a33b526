namespace ConcreteHelper.App.Dialogs;

/// <summary>
/// 一覧 1 つを編集するダイアログ。OK で全部の欄が読めたときだけ、物件の一覧を入れ替えて
/// 並び順（Order）を振り直す。キャンセルでは物件に何も書かない。
/// </summary>
public class ListEditorDialog<T> : DpiAwareForm where T : class
{
    /// <summary>
    /// The project's own list; ApplyTo clears and refills it in place.
    /// </summary>
    private readonly List<T> _target;
    /// <summary>
    /// When null, items keep their Order values.
    /// </summary>
    private readonly Action<T, int>? _order;

    protected ListGrid<T> Grid { get; }

    public ListEditorDialog(string title, List<T> target, IEnumerable<T> rows, Func<T> create, Action<T, int>? order)
    {
        _target = target;
        _order = order;
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        Font = new Font("Yu Gothic UI", 9.5f);
        Size = new Size(980, 460);
        AppIcon.Apply(this);

        // The grid works on its own copy of rows; nothing reaches the target before OK.
        Grid = new ListGrid<T>(rows, create) { Dock = DockStyle.Fill, Padding = new Padding(8) };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 96 };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Width = 96 };
        Controls.Add(Grid);
        Controls.Add(DialogButtons.Row(Array.Empty<Control>(), new Control[] { cancel, ok }));
        // No AcceptButton, so Enter is left to cell editing in the grid.
        CancelButton = cancel;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only OK writes; Cancel, Esc and the title-bar close leave the project list as it was.
        if (DialogResult == DialogResult.OK)
        {
            if (!Grid.Verify())
            {
                e.Cancel = true;
                return;
            }
            Grid.ApplyTo(_target, _order);
        }
        base.OnFormClosing(e);
    }
}
