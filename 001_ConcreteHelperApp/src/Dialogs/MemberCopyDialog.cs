/*
 * A modal dialog that collects the settings for copying members to other pages: the current
 * selection or every member on the shown page, the target drawing, one or more target pages, and
 * an optional floor override. The caller reads these through the public properties after the
 * dialog closes with OK. The constructor builds the controls, wires the events, and then calls
 * ReloadPages. ReloadPages rebuilds the page list for the chosen drawing and calls
 * UpdatePlacement. UpdatePlacement compares the calibration of the source page with that of each
 * target page, shows how members will be placed, and enables OK only while some page is checked.
 */
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App.Dialogs;

/// <summary>
/// 部材を別のページへコピーするための設定ダイアログ。
/// 何を、どの図面の、どのページへ、どの階に置くかを 1 箇所で受け取る。
/// </summary>
public sealed class MemberCopyDialog : DpiAwareForm
{
    private readonly ConcreteProject _project;
    private readonly PdfDocumentSource _sourceDrawing;
    private readonly int _sourcePage;
    private readonly ILicenseService _license;
    private readonly RadioButton _selectedOnly;
    private readonly RadioButton _wholePage;
    private readonly ComboBox _drawing;
    private readonly CheckedListBox _pages;
    private readonly ComboBox _floor;
    private readonly Label _placement;
    private readonly Button _ok;

    public bool CopyWholePage => _wholePage.Checked;
    /// <summary>
    /// The null-forgiving cast relies on an item being selected in _drawing; the constructor
    /// selects sourceDrawing before ReloadPages first reads this property.
    /// </summary>
    public PdfDocumentSource TargetDrawing => (PdfDocumentSource)_drawing.SelectedItem!;

    /// <summary>
    /// Indices are zero-based and sorted, so checking page index 3 and then index 1 yields [1, 3].
    /// </summary>
    public IReadOnlyList<int> TargetPages =>
        _pages.CheckedIndices.Cast<int>().OrderBy(i => i).ToList();

    /// <summary>
    /// The first floor entry is a string, so the cast gives null, which means keep each member's
    /// original floor; choosing a Floor gives its Id.
    /// </summary>
    public Guid? TargetFloorId => (_floor.SelectedItem as Floor)?.Id;

    public MemberCopyDialog(ConcreteProject project, PdfDocumentSource sourceDrawing,
        int sourcePage, int selectedCount, int pageCount, bool wholePageFirst, ILicenseService license)
    {
        _project = project;
        _sourceDrawing = sourceDrawing;
        _sourcePage = sourcePage;
        _license = license;

        Text = "部材を別のページへコピー";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Yu Gothic UI", 9.5f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AppIcon.Apply(this);

        _selectedOnly = new RadioButton { Text = $"選んでいる部材（{selectedCount} 件）", AutoSize = true, Enabled = selectedCount > 0 };
        _wholePage = new RadioButton
        {
            Text = $"表示中のページの部材すべて（{pageCount} 件・開口を含む）",
            AutoSize = true,
        };
        _drawing = new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "DisplayName" };
        _pages = new CheckedListBox { Width = 300, Height = 132, CheckOnClick = true, IntegralHeight = false };
        _floor = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
        _placement = new Label { AutoSize = true, MaximumSize = new Size(360, 0), ForeColor = Color.FromArgb(0, 96, 210) };
        _ok = new Button { Text = "コピー", DialogResult = DialogResult.OK, Width = 96 };

        // The selection option is disabled when selectedCount is 0, so the whole-page option is
        // forced in that case even if wholePageFirst is false.
        if (wholePageFirst || selectedCount == 0)
        {
            _wholePage.Checked = true;
        }
        else
        {
            _selectedOnly.Checked = true;
        }

        foreach (var d in project.Drawings)
        {
            _drawing.Items.Add(d);
        }
        _drawing.SelectedItem = sourceDrawing;
        // The handler is attached after the initial SelectedItem assignment, so that assignment
        // does not reload pages; ReloadPages runs explicitly once all controls exist.
        _drawing.SelectedIndexChanged += (_, _) => ReloadPages();

        // 先頭の「元の階のまま」を既定値にし、DropDownList で常に選ばせる
        _floor.Items.Add("（元の階のまま）");
        foreach (var f in project.OrderedFloors)
        {
            _floor.Items.Add(f);
        }
        _floor.SelectedIndex = 0;

        _pages.ItemCheck += (_, e) =>
        {
            // 体験版は 1 ページのみ。2 ページ目以降を選ぼうとしたら、その場で
            // 購入を案内する（編集に失敗してから知らされるのではなく、選ぼうとした瞬間に）
            if (e.NewValue == CheckState.Checked && e.Index > 0 && !_license.IsPurchased)
            {
                // Changing NewValue inside ItemCheck cancels the check before it is applied. The
                // purchase offer is started without being awaited.
                e.NewValue = CheckState.Unchecked;
                _ = LicenseUi.OfferPurchaseAsync(
                    this, _license, "2 ページ目以降へのコピー",
                    "体験版で扱えるのは、各 PDF の 1 ページ目だけです。");
            }

            // ItemCheck fires before CheckedIndices reflects the change, so UpdatePlacement is
            // posted to run afterwards. While the constructor's ReloadPages checks a page, the
            // handle does not exist yet; ReloadPages calls UpdatePlacement itself in that case.
            if (IsHandleCreated)
            {
                BeginInvoke(UpdatePlacement);
            }
        };

        var layout = new TableLayoutPanel
        {
            ColumnCount = 2, AutoSize = true, Padding = new Padding(12), Dock = DockStyle.Fill,
        };
        int row = 0;
        Add("コピーするもの:", _selectedOnly);
        // The whole-page option shares column 1 below the selection option and has no label of its
        // own, so it advances row directly.
        layout.Controls.Add(_wholePage, 1, row++);
        Add("コピー先の図面:", _drawing);
        Add("コピー先のページ:", _pages);
        AddNote("複数のページを選べます（2F〜5F へ一度に写せます）。表示中のページを選ぶと、その場に二重に置かれます");
        Add("写した部材の階:", _floor);
        AddNote("階はページではなく部材の属性です。上の階のページへ写すときは、ここで階も選び直してください");
        Add("位置:", _placement);

        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Width = 96 };
        Controls.Add(layout);
        Controls.Add(DialogButtons.Row(Array.Empty<Control>(), new Control[] { cancel, _ok }));
        AcceptButton = _ok;
        CancelButton = cancel;

        ReloadPages();

        // ── ローカル関数 ──

        void Add(string label, Control control)
        {
            // Each call adds the label to column 0 and the control to column 1 of the captured
            // row, then moves to the next row.
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 8, 3) }, 0, row);
            layout.Controls.Add(control, 1, row);
            row++;
        }

        void AddNote(string text)
        {
            layout.Controls.Add(new Label
            {
                Text = text, AutoSize = true, MaximumSize = new Size(360, 0),
                ForeColor = SystemColors.GrayText, Margin = new Padding(3, 0, 3, 6),
            }, 1, row);
            row++;
        }
    }

    /// <summary>
    /// コピー先の図面に切り替えたら、その図面のページ一覧へ作り直す。
    /// 表示中の図面と同じなら次のページ、そうでなければ 1 ページ目を初期選択にする。
    /// </summary>
    private void ReloadPages()
    {
        var doc = TargetDrawing;
        _pages.Items.Clear();
        for (int i = 0; i < doc.PageCount; i++)
        {
            var note = doc.Id == _sourceDrawing.Id && i == _sourcePage ? "（表示中）"
                : i > 0 && !_license.IsPurchased ? "（体験版では選べません）" : "";
            _pages.Items.Add($"{i + 1} ページ目{note}");
        }
        // For example, with the same drawing and source index 2, index 3 is pre-checked if it
        // exists and the license is purchased. If the source is the last page, nothing is checked
        // and OK stays disabled. In the trial, only a different drawing gets a pre-check (index
        // 0).
        int preferred = doc.Id == _sourceDrawing.Id ? _sourcePage + 1 : 0;
        if (preferred < _pages.Items.Count && (preferred == 0 || _license.IsPurchased))
        {
            _pages.SetItemChecked(preferred, true);
        }
        UpdatePlacement();
    }

    private void UpdatePlacement()
    {
        // A posted UpdatePlacement can run after the dialog has been disposed, so it returns
        // early.
        if (IsDisposed)
        {
            return;
        }
        var doc = TargetDrawing;
        var from = _project.TryGetCalibration(_sourceDrawing, _sourcePage);
        var pages = TargetPages;
        _ok.Enabled = pages.Count > 0;
        if (pages.Count == 0)
        {
            _placement.Text = "コピー先のページを選んでください。";
            return;
        }

        // For example, with 3 target pages of which 2 calibration pairs give Aligned, the label
        // says 2 pages are aligned and the remaining 1 keeps the same drawing coordinates.
        int aligned = pages.Count(p => MemberCopy.PlacementFor(from, _project.TryGetCalibration(doc, p)) == CopyPlacement.Aligned);
        _placement.Text = aligned == pages.Count
            ? "位置合わせの基準に合わせて、建物として同じ位置へ写します。"
            : aligned == 0
                ? "図面上の同じ座標へ置きます（同じ枠・同じ縮尺の伏図ならこれで合います）。\n枠の位置がずれている図面では、両方のページに「位置合わせ」を設定してください。"
                : $"{aligned} ページは位置合わせの基準に合わせて写し、" +
                  $"残り {pages.Count - aligned} ページは図面上の同じ座標へ置きます。";
    }
}
