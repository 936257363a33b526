/*
 * Edits one Member in place: the constructor fills the pick lists from the project, BuildRows adds
 * only the rows that suit the member (void or solid, wall opening, band, direct area), and
 * LoadFrom copies the member's values into the controls. After that, each watched edit runs
 * UpdateResult. UpdateResult writes the geometric fields (kind, floor, pour zone, basis, width,
 * alignment, offset, opening width, area, level, height) straight into the member so the geometry
 * helpers can compute area, volume and absolute levels, shows a summary, and enables OK only when
 * Validate passes. The remaining fields are written only in OnFormClosing, after an OK close
 * passes Validate again. Because the member passed in is the one changed, the geometric fields
 * written by UpdateResult stay on it even when the dialog is cancelled.
 */
using ConcreteHelper.Quantity;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App.Dialogs;

/// <summary>部材の表示名、配筋、算式を1つの入力窓にまとめる。</summary>
public sealed partial class MemberDialog : DpiAwareForm
{
    /// <summary>
    /// The object being edited; Result hands back this same instance.
    /// </summary>
    private readonly Member _member;
    private readonly ConcreteProject _project;
    private readonly PageCalibration _calibration;

    private readonly double _formworkBefore; // この部材の型枠の自動算出（m²）

    /// <summary>この部材の上に何も載らず、直下のコンクリートをそのまま表す平面（m²）。</summary>
    private readonly double _uncoveredTopM2;
    private readonly string _uncoveredBy; // 上に載る部位の名前（注意書きに使う）

    /// <summary>
    /// Next free row of _layout; AddRow uses it and advances it, so rows appear in call order.
    /// </summary>
    private int _row;

    public Member Result => _member;

    private readonly TextBox _name = new TextBox { Width = 160 };
    private readonly ComboBox _kind = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _floor = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _grade = new ComboBox { Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _formworkType = new ComboBox { Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _bottomFormworkType = new ComboBox { Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Index 0 means bottom level plus height and index 1 means top level minus height;
    /// UpdateResult and LoadFrom both rely on this order.
    /// </summary>
    private readonly ComboBox _basis = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _pourZone = new ComboBox { Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _width = new TextBox { Width = 100, TextAlign = HorizontalAlignment.Right };
    /// <summary>
    /// The selected index is cast directly to BandAlign, so the item order must match that enum's
    /// values.
    /// </summary>
    private readonly ComboBox _align = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _area = new TextBox { Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _formwork = new TextBox { Width = 100, TextAlign = HorizontalAlignment.Right };
    /// <summary>
    /// Accepts either a plain number or a formula; the same holds for _volumeAdjust and
    /// _rebarAdjust.
    /// </summary>
    private readonly TextBox _adjust = new TextBox { Width = 180 };
    private readonly TextBox _adjustMemo = new TextBox { Width = 240 };
    private readonly TextBox _volumeAdjust = new TextBox { Width = 180 };
    private readonly TextBox _volumeAdjustMemo = new TextBox { Width = 240 };
    private readonly TextBox _level = new TextBox { Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly Button _floorHeight = new Button { AutoSize = true, Margin = new Padding(6, 1, 3, 3) };
    private readonly TextBox _offset = new TextBox { Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _openingWidth = new TextBox { Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _height = new TextBox { Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _count = new TextBox { Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly ComboBox _rebar = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _rebarKg = new TextBox { Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _rebarAdjust = new TextBox { Width = 180 };
    private readonly TextBox _rebarAdjustMemo = new TextBox { Width = 240 };
    private readonly CheckBox _deduct = new CheckBox { Text = "重なりを控除する", AutoSize = true };
    private readonly CheckBox _countFormwork = new CheckBox { Text = "型枠を計上する", AutoSize = true };
    private readonly CheckBox _visible = new CheckBox { Text = "図面に表示する", AutoSize = true };
    private readonly TextBox _memo = new TextBox { Width = 240 };
    /// <summary>
    /// Summary text rebuilt by UpdateResult; MaximumSize wraps long warnings at 360 px.
    /// </summary>
    private readonly Label _result = new Label
    {
        AutoSize = true, ForeColor = Color.FromArgb(0, 96, 210), MaximumSize = new Size(360, 0)
    };
    /// <summary>
    /// Its enabled state follows Validate, and its DialogResult makes OnFormClosing save the edits.
    /// </summary>
    private readonly Button _ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 88 };
    /// <summary>
    /// Column 0 holds the labels and column 1 holds the input controls.
    /// </summary>
    private readonly TableLayoutPanel _layout = new TableLayoutPanel
    {
        ColumnCount = 2, AutoSize = true, Padding = new Padding(12), Dock = DockStyle.Fill
    };

    /// <summary>
    /// The optional numbers come from the caller: the automatic formwork area and the uncovered top
    /// area are only displayed here and never recomputed.
    /// </summary>
    public MemberDialog(Member member, ConcreteProject project, PageCalibration calibration,
                        string title = "部材の編集", double automaticFormworkM2 = 0.0,
                        double uncoveredTopM2 = 0, string uncoveredBy = "")
    {
        _member = member;
        _project = project;
        _calibration = calibration;
        _formworkBefore = automaticFormworkM2;
        _uncoveredTopM2 = uncoveredTopM2;
        _uncoveredBy = uncoveredBy;

        Text = title; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Yu Gothic UI", 9.5f);
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AppIcon.Apply(this);

        // The grade, formwork, bottom-formwork and pour-zone lists get a text placeholder at index
        // 0. Because it is a string, later "as" casts return null for it, which is stored as
        // Guid.Empty, meaning "use the default" or "no zone".
        foreach (var k in project.OrderedKinds) _kind.Items.Add(k);
        foreach (var f in project.OrderedFloors) _floor.Items.Add(f);
        _grade.Items.Add(DefaultGradeLabel);
        foreach (var g in project.OrderedGrades) _grade.Items.Add(g);
        _formworkType.Items.Add(DefaultFormworkLabel);
        foreach (var f in project.OrderedFormworkTypes) _formworkType.Items.Add(f);
        _bottomFormworkType.Items.Add(BottomDefaultLabel);
        foreach (var f in project.OrderedFormworkTypes) _bottomFormworkType.Items.Add(f);
        _pourZone.Items.Add("（区画なし）");
        foreach (var z in project.OrderedPourZones) _pourZone.Items.Add(z);
        _basis.Items.AddRange(new object[] { "下端レベル ＋ 高さ", "上端レベル − 高さ" });
        _align.Items.AddRange(new object[]
        {
            "中央（打った線が芯）", "右端（打った線が右端）", "左端（打った線が左端）"
        });
        // Starts at centre; LoadFrom then overrides it with the member's stored alignment.
        _align.SelectedIndex = 0;
        // Runs before any kind is selected, so at first every rebar template is listed.
        ReloadRebar();
        // Attached before LoadFrom so that selecting the member's kind narrows the rebar list
        // before LoadFrom picks the member's template.
        _kind.SelectedIndexChanged += (_, _) => ReloadRebar();

        // Rows are built first; LoadFrom still fills every control, including those that were not
        // added as rows.
        BuildRows();
        LoadFrom(member);

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom,
            Padding = new Padding(8)
        };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Width = 88 };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(_ok);

        Controls.Add(_layout);
        Controls.Add(buttons);
        AcceptButton = _ok;
        CancelButton = cancel;

        // These handlers are attached only after LoadFrom. If UpdateResult ran while LoadFrom was
        // still filling fields, it would write empty-box zeros into the same member that LoadFrom
        // is reading from.
        foreach (var t in new[] { _name, _width, _area, _level, _height, _count, _offset, _openingWidth,
                                  _adjust, _volumeAdjust, _rebarAdjust })
            t.TextChanged += (_, _) => UpdateResult();
        // Replacing item 0 can disturb the selection, so the index is saved and restored around
        // the replacement.
        _kind.SelectedIndexChanged += (_, _) =>
        {
            if (_formworkType.Items.Count > 0)
            {
                var keep = _formworkType.SelectedIndex;
                _formworkType.Items[0] = DefaultFormworkLabel; // 種類が変わると既定も変わる
                if (keep >= 0) _formworkType.SelectedIndex = keep;
            }
            // The bottom label names the body formwork type, which may be the kind default that
            // just changed.
            RefreshBottomDefault();
            UpdateResult();
        };
        _floor.SelectedIndexChanged += (_, _) =>
        {
            RefreshFloorHeight();
            UpdateResult();
        };
        // Copies the floor's default height into the level box; this does nothing when no floor is
        // selected.
        _floorHeight.Click += (_, _) =>
        {
            if (_floor.SelectedItem is not Floor floor) return;
            _level.Text = Num(floor.DefaultHeightMm);
            _level.Focus();
            _level.SelectAll();
        };
        // The floor handler was attached after LoadFrom chose the floor, so the button text is set
        // once here.
        RefreshFloorHeight();
        _basis.SelectedIndexChanged += (_, _) => UpdateResult();
        _align.SelectedIndexChanged += (_, _) => UpdateResult();
        _pourZone.SelectedIndexChanged += (_, _) => UpdateResult();
        // A formwork type change only relabels the bottom default and does not recompute the
        // summary.
        _formworkType.SelectedIndexChanged += (_, _) => RefreshBottomDefault();

        // This first call already writes the geometric fields into the member.
        UpdateResult();
        _name.Select();
    }

    /// <summary>
    /// Disables the button and drops the number when no floor is selected.
    /// </summary>
    private void RefreshFloorHeight()
    {
        var floor = _floor.SelectedItem as Floor;
        _floorHeight.Enabled = floor is not null;
        _floorHeight.Text = floor is null ? "階高" : "階高 " + Num(floor.DefaultHeightMm);
    }

    /// <summary>
    /// Puts the label in column 0 and the control in column 1 of the current row, then moves to the
    /// next row.
    /// </summary>
    private void AddRow(string label, Control control)
    {
        _layout.Controls.Add(
            new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left,
                        Margin = new Padding(3, 6, 8, 3) }, 0, _row);
        _layout.Controls.Add(control, 1, _row);
        _row++;
    }

    /// <summary>補強筋の種類ごとの個数（種類が消えたものは別扱い）。</summary>
    private Control BuildSpotSummary()
    {
        // Groups spots by kind id, looks each kind up, and drops groups whose kind is no longer in
        // the project. For example, three spots of one existing kind and one spot of a removed
        // kind give a single line with count 3. The fallback text appears only when every group
        // was dropped, since this is called only when spots exist.
        var lines = _member.RebarSpots
            .GroupBy(s => s.KindId)
            .Select(g => (kind: _project.FindRebarSpotKind(g.Key), count: g.Count()))
            .Where(x => x.kind is not null)
            .OrderBy(x => x.kind!.Order)
            .Select(x => $"{x.kind!.Name} {x.count} か所" +
                         $"（{x.kind.Size} ×{x.kind.BarsPerSpot} 本 ×{x.kind.LengthMm:0.#}mm）")
            .ToList();
        return new Label
        {
            AutoSize = true, MaximumSize = new Size(Dpi.Scale(360, this), 0),
            Text = lines.Count == 0
                ? "（種類が消えた箇所があります）"
                : string.Join(Environment.NewLine, lines) + Environment.NewLine +
                  "消すときは図面の印を右クリックしてください。"
        };
    }

    /// <summary>
    /// Keeps the previous template if it is still listed for the new kind. Otherwise the assignment
    /// leaves no selection, and the index falls back to 0, meaning "none".
    /// </summary>
    private void ReloadRebar()
    {
        var keep = _rebar.SelectedItem as RebarTemplate;
        _rebar.Items.Clear();
        _rebar.Items.Add("（なし）");
        var kind = _kind.SelectedItem as MemberKind;
        // 選択中の部位の配筋だけを出す（部位が未選択なら全部）
        foreach (var r in _project.OrderedRebarTemplates)
            if (kind is null || r.KindId == kind.Id) _rebar.Items.Add(r);
        _rebar.SelectedItem = keep;
        if (_rebar.SelectedIndex < 0) _rebar.SelectedIndex = 0;
    }

    /// <summary>
    /// Void members get no kind, grade, formwork, adjustment, count, rebar or deduct/formwork
    /// flags. Wall openings show offset and opening width instead of width and alignment.
    /// </summary>
    private void BuildRows()
    {
        AddRow("名称:", _name);
        if (!_member.IsVoid) AddRow("部位種別:", _kind);
        AddRow("階:", _floor);
        if (!_member.IsVoid)
        {
            AddRow("コンクリート種別:", _grade);
            AddRow("型枠種別（既定）:", _formworkType);
            AddRow("下面の型枠種別:", _bottomFormworkType);
            if (_project.UsesPourZones) AddRow("打設区画:", _pourZone);
        }
        // The shape itself is fixed here and shown as text only; it comes from the drawing.
        AddRow("形状:", new Label
        {
            Text = ShapeText(_member, _calibration),
            AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3)
        });
        if (IsWallOpening)
        {
            AddRow("芯線始点からの距離 (mm):", _offset);
            AddRow("開口の幅 (mm):", _openingWidth);
        }
        else if (_member.Shape == ShapeKind.Band)
        {
            AddRow("幅 W (mm):", _width);
            AddRow("幅の基準:", _align);
        }
        if (_member.Shape == ShapeKind.DirectArea)
        {
            AddRow("面積 (m²):", _area);
            AddRow("型枠面積 (m²):", _formwork);
        }
        if (!_member.IsVoid)
        {
            AddRow("体積の増減 (m³):", _volumeAdjust);
            AddRow("増減の理由:", _volumeAdjustMemo);
            AddRow("型枠の増減 (m²):", _adjust);
            AddRow("増減の理由:", _adjustMemo);
        }
        AddRow("レベルの基準:", _basis);
        var levelBand = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, Margin = Padding.Empty
        };
        levelBand.Controls.Add(_level);
        levelBand.Controls.Add(_floorHeight);
        // For void members the level row is labelled as the sill (bottom) level.
        AddRow(_member.IsVoid ? "下端（窓台）(mm):" : "レベル (mm):", levelBand);
        AddRow("高さ H (mm):", _height);
        if (!_member.IsVoid) AddRow("本数:", _count);
        if (!_member.IsVoid)
        {
            AddRow("配筋:", _rebar);
            AddRow("鉄筋の直接入力 (kg):", _rebarKg);
            AddRow("鉄筋の増減 (kg):", _rebarAdjust);
            AddRow("増減の理由:", _rebarAdjustMemo);
            if (_member.RebarSpots.Count > 0)
                AddRow("補強筋:", BuildSpotSummary());
        }
        var flags = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        if (!_member.IsVoid)
        {
            flags.Controls.Add(_deduct);
            flags.Controls.Add(_countFormwork);
        }
        flags.Controls.Add(_visible);
        AddRow("扱い:", flags);
        AddRow("メモ:", _memo);
        AddRow("算出:", _result);
    }

    /// <summary>
    /// The text of grade item 0, showing which project grade applies when none is chosen.
    /// </summary>
    private string DefaultGradeLabel => "（物件の既定：" + (_project.DefaultGrade?.DisplayName ?? "未設定") + "）";

    private string DefaultFormworkLabel
    {
        get
        {
            // Uses the selected kind, and otherwise the member's stored kind; during construction
            // no kind is selected yet, so the stored one is used.
            var kind = _kind.SelectedItem as MemberKind ?? _project.FindKind(_member.KindId);
            var def = kind is null
                ? _project.OrderedFormworkTypes.FirstOrDefault()
                : _project.FormworkTypes.FirstOrDefault(t => t.Id == kind.DefaultFormworkTypeId);
            return "（部位の既定：" + (def?.Name ?? "未設定") + "）";
        }
    }

    private string BottomDefaultLabel
    {
        get
        {
            // When item 0 (a string) is selected, the cast gives null and the member's resolved
            // type from the project is named instead.
            var basis = _formworkType.SelectedItem as FormworkType ?? _project.FormworkTypeOf(_member);
            return "（部材と同じ：" + (basis?.Name ?? "未設定") + "）";
        }
    }

    private void RefreshBottomDefault()
    {
        // Skipped only while the list is still empty.
        if (_bottomFormworkType.Items.Count == 0) return;
        var keep = _bottomFormworkType.SelectedIndex;
        _bottomFormworkType.Items[0] = BottomDefaultLabel;   // 部材の種別が変わると既定名も変わる
        if (keep >= 0) _bottomFormworkType.SelectedIndex = keep;
    }

    /// <summary>
    /// The band length and circle radius are appended only when the geometry helper returns a
    /// value.
    /// </summary>
    private static string ShapeText(Member member, PageCalibration cal)
    {
        return member.Shape switch
        {
            ShapeKind.Rectangle => "長方形",
            ShapeKind.Polygon => $"多角形（{member.Points.Count} 頂点）",
            ShapeKind.Band => $"線分＋幅（芯線 {member.Points.Count} 点" +
                (MemberGeometry.CenterlineLengthM(member, cal) is { } l ? $"・{l:0.000} m）" : "）"),
            ShapeKind.Circle =>
                MemberGeometry.RadiusMm(member, cal) is { } r
                    ? $"円（半径 {r:0} mm）" : "円",
            _ => "面積の直接入力（控除・型枠の自動算出の対象外）"
        };
    }

    /// <summary>
    /// Each combo falls back to index 0 when the stored id matches nothing, which for the
    /// placeholder lists means the default or no zone.
    /// </summary>
    private void LoadFrom(Member member)
    {
        _name.Text = member.Name;
        _kind.SelectedItem = _project.FindKind(member.KindId);
        if (_kind.SelectedIndex < 0 && _kind.Items.Count > 0) _kind.SelectedIndex = 0;
        _floor.SelectedItem = _project.FindFloor(member.FloorId);
        if (_floor.SelectedIndex < 0 && _floor.Items.Count > 0) _floor.SelectedIndex = 0;
        _grade.SelectedItem = _project.Grades.FirstOrDefault(g => g.Id == member.ConcreteGradeId);
        if (_grade.SelectedIndex < 0) _grade.SelectedIndex = 0;     // 「既定に従う」
        _formworkType.SelectedItem = _project.FormworkTypes.FirstOrDefault(t => t.Id == member.FormworkTypeId);
        if (_formworkType.SelectedIndex < 0) _formworkType.SelectedIndex = 0;
        // 下面だけの記録（FaceFormwork.Bottom）があれば、その種別を下面欄に見せる。
        var bottom = member.FaceFormworkTypes.FirstOrDefault(f => f.FaceIndex == FaceFormwork.Bottom);
        // The bottom combo reads only the face entry with index FaceFormwork.Bottom; other
        // per-face entries are left to the toolbar.
        _bottomFormworkType.SelectedItem = bottom is null
            ? null : _project.FormworkTypes.FirstOrDefault(t => t.Id == bottom.FormworkTypeId);
        if (_bottomFormworkType.SelectedIndex < 0) _bottomFormworkType.SelectedIndex = 0;
        _pourZone.SelectedItem = _project.PourZoneOf(member);
        if (_pourZone.SelectedIndex < 0) _pourZone.SelectedIndex = 0;
        // Any basis other than Top shows as index 0, bottom plus height.
        _basis.SelectedIndex = member.Basis == LevelBasis.Top ? 1 : 0;
        _width.Text = Num(member.WidthMm);
        _align.SelectedIndex = (int)member.Align;
        _area.Text = Num(member.DirectAreaM2);
        _formwork.Text = Num(member.DirectFormworkM2);
        // Stored formula text is shown in preference to its numeric result; with no formula, the
        // number is shown, including "0".
        _adjust.Text = member.FormworkAdjustmentFormula.Length > 0
            ? member.FormworkAdjustmentFormula : Num(member.FormworkAdjustmentM2);
        _adjustMemo.Text = member.FormworkAdjustmentMemo;
        _volumeAdjust.Text = member.ConcreteAdjustmentFormula.Length > 0
            ? member.ConcreteAdjustmentFormula : Num(member.ConcreteAdjustmentM3);
        _volumeAdjustMemo.Text = member.ConcreteAdjustmentMemo;
        _level.Text = Num(member.LevelMm);
        _offset.Text = Num(member.OffsetMm);
        _openingWidth.Text = Num(member.OpeningWidthMm);
        _height.Text = Num(member.HeightMm);
        _count.Text = member.Count.ToString();
        _rebar.SelectedItem = _project.FindRebarTemplate(member.RebarTemplateId);
        if (_rebar.SelectedIndex < 0 && _rebar.Items.Count > 0) _rebar.SelectedIndex = 0;
        // Unlike the formwork and volume boxes, the rebar boxes stay blank when the value is zero
        // (and for direct kg, when it is negative too).
        _rebarKg.Text = member.DirectRebarKg > 0 ? member.DirectRebarKg.ToString("0.###") : "";
        _rebarAdjust.Text = member.RebarAdjustmentFormula.Length > 0
            ? member.RebarAdjustmentFormula
            : member.RebarAdjustmentKg != 0 ? member.RebarAdjustmentKg.ToString("0.###") : "";
        _rebarAdjustMemo.Text = member.RebarAdjustmentMemo;
        _deduct.Checked = member.Deduct;
        _countFormwork.Checked = member.CountFormwork;
        _visible.Checked = member.Visible;
        _memo.Text = member.Memo;
    }

    /// <summary>
    /// Up to three decimals without trailing zeros: 2400.5 shows as "2400.5" and 300 as "300".
    /// </summary>
    private static string Num(double value) => value.ToString("0.###");

    /// <summary>空欄や数字以外は0として扱う。</summary>
    private static double Parse(TextBox box)
        => NumberInput.TryParse(box.Text, out var value) ? value : 0.0;

    /// <summary>
    /// A formula that fails to evaluate counts as 0; the error itself is reported through
    /// FormulaError.
    /// </summary>
    private static double Value(TextBox box) => Formula.Evaluate(box.Text) ?? 0.0;

    /// <summary>
    /// True only for non-blank text that is not a plain number: "1.5" and "" give false, while
    /// "2*3" gives true.
    /// </summary>
    private static bool IsFormula(TextBox box)
    {
        var text = box.Text.Trim();
        return text.Length > 0 && !NumberInput.TryParse(text, out _);
    }

    /// <summary>式の誤りは計算結果ではなく、その説明で返す（表示と保存判定で同じ根拠を使う）。</summary>
    private static string? FormulaError(TextBox box)
    {
        Formula.TryEvaluate(box.Text, out _, out var error);
        return error;
    }

    /// <summary>式として保存する入力欄の内容。数字だけなら空文字（数値で十分な方を優先）。</summary>
    private static string FormulaTextOf(TextBox box)
        => IsFormula(box) ? box.Text.Trim() : "";

    /// <summary>
    /// Rebuilds the summary from the current inputs. As a side effect, it writes the geometric
    /// inputs into the member first, because the MemberGeometry calls read them from the member.
    /// </summary>
    private void UpdateResult()
    {
        // When nothing is selected, the member keeps its previous kind and floor ids.
        _member.KindId = (_kind.SelectedItem as MemberKind)?.Id ?? _member.KindId;
        _member.FloorId = (_floor.SelectedItem as Floor)?.Id ?? _member.FloorId;
        _member.PourZoneId = (_pourZone.SelectedItem as PourZone)?.Id ?? Guid.Empty;
        _member.Basis = _basis.SelectedIndex == 1 ? LevelBasis.Top : LevelBasis.Bottom;
        // Wall openings keep their stored width and alignment; the stored width is still used
        // below as the depth of the removed hole.
        if (!IsWallOpening)
        {
            _member.WidthMm = Parse(_width);
            if (_align.SelectedIndex >= 0) _member.Align = (BandAlign)_align.SelectedIndex;
        }
        _member.OffsetMm = Parse(_offset);
        _member.OpeningWidthMm = Parse(_openingWidth);
        _member.DirectAreaM2 = Parse(_area);
        _member.LevelMm = Parse(_level);
        _member.HeightMm = Parse(_height);

        var floor = _project.FindFloor(_member.FloorId);
        var (bottomMm, topMm) = MemberGeometry.AbsoluteLevels(_member, floor);
        var areaM2 = MemberGeometry.AreaM2(_member, _calibration);
        // Area times height in metres; for example, 2.5 m² at H = 300 mm gives 0.750 m³.
        var volumeM3 = areaM2 * (_member.HeightMm / 1000.0);
        var lines = new List<string>();
        if (_member.IsVoid)
        {
            // A wall opening's face is opening width times height: 900 mm by 2000 mm gives 1.800
            // m². With a stored width of 150 mm, the hole volume is 0.270 m³.
            var faceM2 = IsWallOpening
                ? Parse(_openingWidth) / 1000.0 * (_member.HeightMm / 1000.0)
                : MemberGeometry.FaceAreaM2(_member, _calibration);
            var holeM3 = IsWallOpening ? faceM2 * _member.WidthMm / 1000.0 : volumeM3;
            lines.Add($"見付面積 {faceM2:0.000} m²　取り除く体積 {holeM3:0.000} m³");
            // A face exactly at the threshold is also reported as not deducted.
            if (faceM2 <= _project.MinVoidFaceAreaM2)
                lines.Add($"※ 見付面積がしきい値（{_project.MinVoidFaceAreaM2:0.##} m²）以下なので" +
                          "控除されません");
        }
        else
        {
            // The count is clamped for display only: "0" shows as 1 and "3.7" as 3. Validate
            // separately requires a whole number of at least 1.
            var count = Math.Max(1, (int)Parse(_count));
            lines.Add($"面積 {areaM2:0.000} m²　体積 {volumeM3:0.000} m³" +
                      (count > 1 ? $"（×{count} = {volumeM3 * count:0.000} m³）" : ""));
            var volumeError = FormulaError(_volumeAdjust);
            if (volumeError is not null)
                lines.Add("体積の増減の式が正しくありません：" + volumeError);
            else if (Value(_volumeAdjust) != 0)
                lines.Add($"体積 増減 {Value(_volumeAdjust):+0.000;-0.000} m³" +
                          (IsFormula(_volumeAdjust) ? "（式の計算結果）" : "") + "　自動算出値に足し引きします");
        }
        // Absolute levels come from the member and its floor through AbsoluteLevels.
        lines.Add($"絶対レベル 下端 {bottomMm:0} ／ 上端 {topMm:0}（GL 基準 mm）");
        if (_uncoveredTopM2 > 0.001)
            lines.Add($"※ 上端に {_uncoveredBy} が載りますが、平面 {_uncoveredTopM2:0.000} m² が" +
                      "覆われていません。この部材の上のコンクリートが数量に入っていません。" +
                      "上の部材をこの部材の外面まで広げるか、この部材の上端を上げてください");
        // For solid members, a rebar formula error takes the place of the adjustment line, so the
        // two never show together.
        if (!_member.IsVoid && FormulaError(_rebarAdjust) is { } rebarError)
            lines.Add("鉄筋の増減の式が正しくありません：" + rebarError);
        else if (!_member.IsVoid && Value(_rebarAdjust) != 0)
            lines.Add($"鉄筋 増減 {Value(_rebarAdjust):+0.0;-0.0} kg" +
                      (IsFormula(_rebarAdjust) ? "（式の計算結果）" : "") + "　配筋から数えた質量に足し引きします");
        if (!_member.IsVoid && FormulaError(_adjust) is { } adjustError)
            lines.Add("型枠の増減の式が正しくありません：" + adjustError);
        // Void members ignore the formwork adjustment, as their rows are not shown.
        var adjust = _member.IsVoid ? 0.0 : Value(_adjust);
        if (adjust != 0)
        {
            // For example, an automatic value of 12.000 with an adjustment of −15 gives −3.000 and
            // the over-subtraction note.
            var after = _formworkBefore + adjust;
            lines.Add($"型枠 自動 {_formworkBefore:0.000} ＋ 増減 {adjust:+0.000;-0.000} ＝ {after:0.000} m²"
                      + (after < 0 ? "　※ 引きすぎです" : ""));
        }
        if (_member.FaceFormworkTypes.Count > 0)
            lines.Add($"型枠は {_member.FaceFormworkTypes.Count} 面に個別の種別を指定しています"
                      + "（ツールバーの「面の型枠」で変えられます）");
        // Direct-area members are excluded because their area comes from the typed value.
        if (areaM2 <= 0 && _member.Shape != ShapeKind.DirectArea)
            lines.Add("※ 基準線が未設定のため面積を計算できません");
        _result.Text = string.Join("\n", lines);
        // Uses the same checks as the close path, so OK is disabled whenever closing would be
        // refused.
        _ok.Enabled = Validate(out _);
    }

    /// <summary>
    /// The checks run in order and only the first failure is reported, so their order sets which
    /// message the user sees.
    /// </summary>
    private bool Validate(out string? error)
    {
        error = null;
        if (_name.Text.Trim().Length == 0) error = "名称を入力してください。";
        else if (Parse(_height) <= 0) error = "高さ H は 0 より大きい値を入力してください。";
        else if (IsWallOpening && Parse(_openingWidth) <= 0)
            error = "開口の幅は 0 より大きい値を入力してください。";
        else if (IsWallOpening && Parse(_offset) < 0)
            error = "距離は 0 以上にしてください。";
        else if (!_member.IsVoid &&
                 (!NumberInput.TryParseInt(_count.Text, out var c) || c < 1))
            error = "本数は 1 以上にしてください。";
        else if (!IsWallOpening && _member.Shape == ShapeKind.Band && Parse(_width) <= 0)
            error = "幅 W は 0 より大きい値を入力してください。";
        else if (_member.Shape == ShapeKind.DirectArea && Parse(_area) <= 0)
            error = "面積は 0 より大きい値を入力してください。";
        else if (!_member.IsVoid && FormulaError(_volumeAdjust) is not null)
            error = "体積の増減の式が正しくありません。" + FormulaError(_volumeAdjust);
        else if (!_member.IsVoid && FormulaError(_adjust) is not null)
            error = "型枠の増減の式が正しくありません。" + FormulaError(_adjust);
        else if (!_member.IsVoid && FormulaError(_rebarAdjust) is not null)
            error = "鉄筋の増減の式が正しくありません。" + FormulaError(_rebarAdjust);
        return error is null;
    }

    /// <summary>
    /// Nothing is written on Cancel. On OK, a failed check shows the message and keeps the dialog
    /// open.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (DialogResult == DialogResult.OK)
        {
            if (!Validate(out var error))
            {
                MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
                return;
            }
            _member.Name = _name.Text.Trim();
            // Written for every member, including voids, even though the box appears only for
            // direct-area shapes.
            _member.DirectFormworkM2 = Parse(_formwork);
            if (!_member.IsVoid)
            {
                // Both the evaluated number and the formula text are kept; the formula text is
                // empty when the box holds a plain number.
                _member.FormworkAdjustmentM2 = Value(_adjust);
                _member.FormworkAdjustmentFormula = FormulaTextOf(_adjust);
                _member.FormworkAdjustmentMemo = _adjustMemo.Text.Trim();
                // 増減の入力欄は式にも対応する（空欄は0）。
                _member.ConcreteAdjustmentM3 = Value(_volumeAdjust);
                _member.ConcreteAdjustmentFormula = FormulaTextOf(_volumeAdjust);
                _member.ConcreteAdjustmentMemo = _volumeAdjustMemo.Text.Trim();
            }
            if (!_member.IsVoid)
            {
                // Validate has already required a whole number of at least 1, so the fallback of 1
                // applies only if parsing fails here.
                _member.Count = NumberInput.TryParseInt(_count.Text, out var value) ? value : 1;
                _member.RebarTemplateId = (_rebar.SelectedItem as RebarTemplate)?.Id ?? Guid.Empty;
                // Only a positive number is kept; blank, zero, negative or unparsable input is
                // stored as 0.
                _member.DirectRebarKg = NumberInput.TryParse(_rebarKg.Text, out var kg) && kg > 0 ? kg : 0;
                // 増減の入力欄は式にも対応する（空欄は0）。
                _member.RebarAdjustmentKg = Value(_rebarAdjust);
                _member.RebarAdjustmentFormula = FormulaTextOf(_rebarAdjust);
                _member.RebarAdjustmentMemo = _rebarAdjustMemo.Text.Trim();
                _member.Deduct = _deduct.Checked;
                _member.CountFormwork = _countFormwork.Checked;
            }
            if (!_member.IsVoid)
            {
                _member.ConcreteGradeId = (_grade.SelectedItem as ConcreteGrade)?.Id ?? Guid.Empty;
                _member.FormworkTypeId = (_formworkType.SelectedItem as FormworkType)?.Id ?? Guid.Empty;
                // 下面（FaceFormwork.Bottom）だけ消して付け直す。指定面（0以上）は残す。
                _member.FaceFormworkTypes.RemoveAll(f => f.FaceIndex == FaceFormwork.Bottom);
                if (_bottomFormworkType.SelectedItem is FormworkType bottom)
                    _member.FaceFormworkTypes.Add(new FaceFormwork(FaceFormwork.Bottom, bottom.Id));
            }
            _member.Visible = _visible.Checked;
            _member.Memo = _memo.Text;
        }
        // Called on every path except the refused OK, which returns early with the close
        // cancelled.
        base.OnFormClosing(e);
    }
}
