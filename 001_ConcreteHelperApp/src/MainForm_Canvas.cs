/*
 * Wires the drawing canvas into the main form and drives the drawing modes, page navigation, PDF
 * import and per-page calibration. BuildCanvas hooks canvas and toolbar events to the form's
 * handlers. SetMode cancels any pick and, outside Select mode, calls StartDraw, which asks the
 * canvas for points and hands them to AddDrawnMember. Page actions first pass CanWorkOnPage, which
 * needs a drawing, limits an unpurchased licence to the first page and, when asked, needs a
 * calibrated scale. Calibration commands pick two points through PickForCalibration, edit that
 * page's PageCalibration and finish in CalibrationEdited.
 */
using ConcreteHelper.App.Dialogs.MeasureDrawingDialogs;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;

namespace ConcreteHelper.App;

// MainForm のうち図面の追加、ページ、較正（傾き・基準線・位置合わせ）、打点モードを担う部分。
public sealed partial class MainForm
{
    /// <summary>
    /// The hint and the purchase offer share this text when an unpurchased licence reaches any page
    /// after the first.
    /// </summary>
    private const string TrialPageMessage = "体験版で扱えるのは、各 PDF の 1 ページ目だけです。";

    /// <summary>
    /// Gives the canvas the project, calculator and colour callbacks, and subscribes to its events;
    /// each extra call would add every handler again.
    /// </summary>
    private void BuildCanvas()
    {
        _canvas.Project = _project;
        _canvas.Calculator = _calculator;
        _canvas.VoidColor = VoidColor;
        _canvas.FormworkColorOf = FormworkColorOf;
        _canvas.HintChanged += SetHint;
        // Cancelling a pick always returns to Select mode, so the draw mode does not restart its
        // pick.
        _canvas.PickCancelled += () =>
        {
            SetMode(DrawMode.Select);
            SetHint("打点を取り消しました。" + ModeTips[DrawMode.Select]);
        };
        _canvas.PageClicked += OnPageClick;
        // Shows "-" when no drawing is open, instead of a stale percentage.
        _canvas.ZoomChanged += () => _zoomLabel.Text = Current is null ? "-" : $"{_canvas.ZoomPercent:0}%";
        _canvas.KeyDown += (_, e) =>
        {
            if (Current is null) return;
            // Home and End jump to the first and last page, and PageUp and PageDown step one page;
            // GoToPage clamps the index to the page range.
            if (e.KeyCode == Keys.Home) GoToPage(0);
            else if (e.KeyCode == Keys.End) GoToPage(Current.PageCount - 1);
            else if (e.KeyCode == Keys.PageUp) MovePage(-1);
            else if (e.KeyCode == Keys.PageDown) MovePage(1);
        };
        // Ctrl+0 and Ctrl+K are only shown in the menu labels; they are bound here.
        KeyDown += (_, e) =>
        {
            // Escape switches off face and spot modes only while no pick is running, so during a
            // pick it does not also end these modes.
            if (e.KeyData == (Keys.Control | Keys.D0)) _canvas.FitToWindow();
            else if (e.KeyData == (Keys.Control | Keys.K)) AddWallOpening();
            else if (e.KeyData == Keys.Escape && !_canvas.IsPicking) { _faceButton.Checked = false; SetSpotMode(false); }
            else return;
            // Only the three recognised keys are marked handled; any other key has already
            // returned.
            e.Handled = true;
        };
        _snapButton.CheckedChanged += (_, _) => UpdateOverlays();
        _formworkButton.CheckedChanged += (_, _) =>
        {
            UpdateOverlays();
            if (_formworkButton.Checked && _canvas.Selection.Count == 0) SetHint("部材を選ぶと、その型枠を描きます（側面＝太線／下面＝斜線）。");
        };
        _faceButton.CheckedChanged += (_, _) =>
        {
            // Face mode works in Select mode, so turning it on drops any draw mode and spot mode.
            if (_faceButton.Checked) { SetMode(DrawMode.Select); SetSpotMode(false); }
            SetHint(_faceButton.Checked
                ? "面の型枠：部材の辺（側面）か内側（下面）をクリックして型枠種別を選びます（Esc で終了）"
                : ModeTips[_mode]);
        };
    }

    private Color FormworkColorOf(FormworkType? type)
    {
        // A type's colour follows its position among the ordered formwork types and cycles through
        // the palette; e.g. with a 6-colour palette, index 7 gets colour 1. A null or unlisted
        // type gets the plain FormworkColor.
        int index = type is null ? -1 : _project.OrderedFormworkTypes.ToList().IndexOf(type);
        return index < 0 ? FormworkColor : FormworkPalette[index % FormworkPalette.Length];
    }

    // ---- modes ----------------------------------------------------------

    private void ModeMenuItem(ToolStripMenuItem parent, DrawMode mode, string text)
    {
        var item = new ToolStripMenuItem(text, null, (_, _) => SetMode(mode)) { ToolTipText = ModeTips[mode] };
        // Only modes listed in ModeKeys get a shortcut.
        if (ModeKeys.TryGetValue(mode, out var key)) item.ShortcutKeys = key;
        // Kept so that UpdateModeButtons can tick the current mode's menu item.
        _modeItems[mode] = item;
        parent.DropDownItems.Add(item);
    }

    private void UpdateModeButtons()
    {
        foreach (var pair in _modeButtons) pair.Value.Checked = pair.Key == _mode;
        foreach (var pair in _modeItems) pair.Value.Checked = pair.Key == _mode;
    }

    private void SetMode(DrawMode mode)
    {
        // A running pick is cancelled first, so its points are never applied under the new mode.
        _canvas.CancelPick();
        _mode = mode;
        UpdateModeButtons();
        // Select mode only updates the hint, and face and spot modes stay as they are.
        if (mode == DrawMode.Select) { SetHint(ModeTips[mode]); return; }
        _faceButton.Checked = false;
        SetSpotMode(false);
        StartDraw();
    }

    /// <summary>Starts the pick of the current draw mode; it starts again after each member.</summary>
    private void StartDraw()
    {
        // When the page cannot be drawn on, the mode falls back to Select, so the buttons and menu
        // never show a draw mode with no pick running.
        if (!CanWorkOnPage("部材の作図", true)) { _mode = DrawMode.Select; UpdateModeButtons(); return; }
        // This is non-null because CanWorkOnPage with needsScale true passes only a calibrated
        // page.
        var cal = Calibration!;
        string tip = ModeTips[_mode] + "：";
        switch (_mode)
        {
            case DrawMode.Rectangle:
            case DrawMode.Void:
                bool isVoid = _mode == DrawMode.Void;
                // Rectangle and void both take two opposite corners, which RectangleCorners turns
                // into the shape using the page calibration.
                _canvas.PickPoints(2, i => tip + (i == 0 ? "1 つ目の角をクリック" : "対角の角をクリック"),
                    p => AddDrawnMember(ShapeKind.Rectangle, MemberGeometry.RectangleCorners(p[0], p[1], cal), isVoid), PickShape.Rectangle);
                break;
            case DrawMode.Band:
                // Band and polygon take any number of points, ended by Enter or a double-click.
                // The hint text changes after the first 2 (band) or 3 (polygon) points, matching
                // the extra count passed to PickPoints. The polygon can also close by clicking its
                // start point.
                _canvas.PickPoints(int.MaxValue, i => tip + (i < 2 ? $"芯線の {i + 1} 点目をクリック" : "次の点（Enter かダブルクリックで確定）"),
                    p => AddDrawnMember(ShapeKind.Band, p, false), PickShape.Polyline, 2);
                break;
            case DrawMode.Polygon:
                _canvas.PickPoints(int.MaxValue, i => tip + (i < 3 ? $"{i + 1} 点目をクリック" : "次の点（Enter・ダブルクリック・始点のクリックで閉じる）"),
                    p => AddDrawnMember(ShapeKind.Polygon, p, false), PickShape.Polyline, 3, true);
                break;
            case DrawMode.Circle:
                // Circle takes its centre and one point on the circle, passed on unchanged.
                _canvas.PickPoints(2, i => tip + (i == 0 ? "中心をクリック" : "円周上の 1 点をクリック"),
                    p => AddDrawnMember(ShapeKind.Circle, p, false));
                break;
        }
    }

    /// <summary>
    /// Work on the page needs a drawing; the trial allows only the first page of each PDF, and
    /// drawing needs the page's scale.
    /// </summary>
    private bool CanWorkOnPage(string feature, bool needsScale = false)
    {
        if (Current is null)
        {
            SetHint("先に ファイル > PDFを開く で図面を追加してください。");
            return false;
        }
        // The test uses the page shown on the canvas. The offer is started without awaiting, and
        // LicenseUi yields first, so the offer opens only after this caller returns.
        if (!_license.IsPurchased && _canvas.PageIndex > 0)
        {
            SetHint(TrialPageMessage);
            _ = LicenseUi.OfferPurchaseAsync(this, _license, feature, TrialPageMessage);
            return false;
        }
        // This pattern also rejects a page that has no calibration at all.
        if (needsScale && Calibration is not { IsCalibrated: true })
        {
            SetHint("このページはまだ縮尺が決まっていません。図面 > 基準線を設定 で実寸を入れてください。");
            return false;
        }
        return true;
    }

    // ---- drawings and pages ---------------------------------------------

    private void GoToPage(int pageIndex)
    {
        if (Current is null) return;
        // Clamps to 0..PageCount-1; e.g. on a 5-page drawing, MovePage(1) from the last page stays
        // on index 4.
        ShowDrawing(Current, Math.Max(0, Math.Min(Current.PageCount - 1, pageIndex)));
        // Re-entering a draw mode starts a fresh pick on the new page, with CanWorkOnPage checked
        // again there.
        if (_mode != DrawMode.Select) SetMode(_mode);
    }

    private void MovePage(int delta) => GoToPage(_canvas.PageIndex + delta);

    private void AddPdf()
    {
        using var dialog = new OpenFileDialog { Title = "PDFを開く", Filter = "PDF ファイル (*.pdf)|*.pdf", Multiselect = true };
        if (dialog.ShowDialog(this) == DialogResult.OK) AddPdfFiles(dialog.FileNames);
    }

    /// <summary>Adds PDF files to the project as drawings and shows the first one added.</summary>
    private void AddPdfFiles(IEnumerable<string> paths)
    {
        PdfDocumentSource? first = null;
        foreach (var path in paths)
        {
            try
            {
                // Each file is loaded on its own, so an unreadable PDF only shows a warning and
                // the other files are still added.
                var doc = PdfDocumentSource.Load(path);
                _project.AddDrawing(doc);
                // Only the first file that loads is shown.
                first ??= doc;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"PDF を読み込めませんでした。\n{path}\n\n{ex.Message}", "PDFを開く",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        if (first is null) return;
        ShowDrawing(first, 0);
        SetHint("図面を追加しました。図面 > 基準線を設定 で縮尺を決めてから部材を描きます。");
    }

    private void RemoveCurrentDrawing()
    {
        if (Current is not { } doc) return;
        // Counts the members placed on this drawing, for the confirmation text.
        int count = _project.Members.Count(m => m.DrawingId == doc.Id);
        if (MessageBox.Show(this, $"図面「{doc.DisplayName}」を物件から削除します。\nこの図面に置いた部材 {count} 件も削除されます。よろしいですか。",
                "図面の削除", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        // Any pick on the page is cancelled before the drawing goes away.
        SetMode(DrawMode.Select);
        _project.RemoveDrawing(doc);
        _calculator.Invalidate();
        // Shows the first remaining drawing, or null when none is left.
        ShowDrawing(_project.Drawings.FirstOrDefault(), 0);
        SetHint($"図面「{doc.DisplayName}」を削除しました。");
    }

    // ---- calibration ----------------------------------------------------

    private void UpdateViewRotation() => _canvas.RotateWithSkew = _rotateViewItem.Checked;

    private void UpdateOverlays()
    {
        _canvas.ShowCalibration = _showCalibrationItem.Checked;
        _canvas.ShowFormwork = _formworkButton.Checked;
        _canvas.Snap = _snapButton.Checked;
        _canvas.Invalidate();
    }

    private void UpdateCalibrationStatus()
    {
        var cal = Calibration;
        if (Current is null) { _calibrationLabel.Text = ""; return; }
        var parts = new List<string>();
        if (cal is { IsCalibrated: true })
        {
            // Dividing each scale by MmPerPt gives the drawing's scale denominator; e.g. with
            // MmPerPt 0.3528, ScaleX 35.28 shows as 1/100.
            double x = cal.ScaleX!.Value / PaperUnit.MmPerPt, y = cal.ScaleY!.Value / PaperUnit.MmPerPt;
            // Axes within 0.05 of each other show as one scale; e.g. 100.02 and 100.0 both show as
            // 1/100.
            parts.Add(Math.Abs(x - y) < 0.05 ? $"縮尺 1/{x:0.#}" : $"縮尺 X 1/{x:0.#}・Y 1/{y:0.#}");
        }
        else parts.Add("未較正（基準線を設定してください）");
        // The rotation is kept in radians, and it is shown in degrees only when it is non-zero.
        if (cal?.RotationRad is double r && r != 0) parts.Add($"傾き {r * 180 / Math.PI:0.00}°");
        parts.Add(cal is { IsAligned: true } ? "位置合わせ済み" : "位置合わせなし");
        _calibrationLabel.Text = string.Join("　", parts);
    }

    /// <summary>Picks two points on a calibratable page, then hands them to done with the page's calibration.</summary>
    private void PickForCalibration(string feature, bool needsScale, Func<int, string> hint, Action<PageCalibration, List<PointF>> done)
    {
        SetMode(DrawMode.Select);
        if (!CanWorkOnPage(feature, needsScale)) return;
        var doc = Current!;
        // Drawing and page are captured now, so the result goes to the page on which picking
        // began.
        int page = _canvas.PageIndex;
        _canvas.PickPoints(2, hint, p =>
        {
            // Two identical points give no line or length, so the pick is refused.
            if (p[0] == p[1]) { SetHint("同じ点が 2 回選ばれました。もう一度やり直してください。"); return; }
            // The page's calibration is created on first use.
            done(_project.GetOrCreateCalibration(doc, page), p);
        });
    }

    private void CalibrationEdited(string hint)
    {
        // Hands the canvas the current page's calibration again before the project is marked as
        // edited.
        _canvas.Calibration = Calibration;
        ProjectEdited();
        SetHint(hint);
    }

    private void StartSkewPick() =>
        PickForCalibration("傾き補正", false, i => $"傾き補正：水平にしたい線の {i + 1} 点目をクリック", (cal, p) =>
        {
            cal.SetSkew(p[0], p[1]);
            CalibrationEdited($"傾きを {cal.RotationRad * 180 / Math.PI:0.00}° に設定しました。");
        });

    private void ClearSkew()
    {
        // Also taken when the page has no calibration at all.
        if (Calibration is not { SkewA: not null } cal) { SetHint("このページには傾き補正がありません。"); return; }
        cal.ClearSkew();
        CalibrationEdited("傾き補正をクリアしました。");
    }

    private void StartReferencePick() =>
        PickForCalibration("基準線の設定", false, i => $"基準線：実寸のわかる区間の {i + 1} 点目をクリック", (cal, p) =>
        {
            // The reference is set only when the dialog is confirmed with an axis and a real
            // length.
            using var dialog = new ReferenceDimensionDialog(cal, p[0], p[1]);
            if (dialog.ShowDialog(this) != DialogResult.OK) { SetHint("基準線の設定を取り消しました。"); return; }
            cal.SetReference(dialog.Axis, p[0], p[1], dialog.ActualMm);
            CalibrationEdited($"{(dialog.Axis == CalibrationAxis.X ? "X" : "Y")} 方向の基準線を {dialog.ActualMm:#,0.#} mm に設定しました。");
        });

    private void ClearReference(CalibrationAxis axis)
    {
        var cal = Calibration;
        // Tests the reference of the chosen axis; a missing calibration counts as having no
        // reference.
        if ((axis == CalibrationAxis.X ? cal?.ReferenceX : cal?.ReferenceY) is null)
        {
            SetHint($"このページには {axis} 方向の基準線がありません。");
            return;
        }
        // cal is non-null here, since a null cal would have made the reference null above.
        cal!.ClearReference(axis);
        CalibrationEdited($"{axis} 方向の基準線をクリアしました。");
    }

    private void StartAlignmentPick() =>
        PickForCalibration("位置合わせ", true, i => $"位置合わせ：建物座標のわかる点（通り芯の交点など）の {i + 1} 点目をクリック", (cal, p) =>
        {
            // Building anchors already known in the project are offered to the dialog.
            using var dialog = new AlignmentDialog(p[0], p[1], _project.KnownAnchors);
            if (dialog.ShowDialog(this) != DialogResult.OK) { SetHint("位置合わせを取り消しました。"); return; }
            // On false the user is warned, and CalibrationEdited is not called, so the project is
            // not marked as edited.
            if (!cal.SetAlignment(dialog.First, dialog.Second))
            {
                MessageBox.Show(this, "2 点の建物座標が同じか、図面上の 2 点が近すぎるため、向きが決まりません。\n離れた 2 点を選び直してください。",
                    "位置合わせ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SetHint(ModeTips[DrawMode.Select]);
                return;
            }
            CalibrationEdited("位置合わせを設定しました。このページは建物座標でほかのページと重なります。");
        });

    private void ClearAlignment()
    {
        // Also taken when the page has no calibration at all.
        if (Calibration is not { Alignment: not null } cal) { SetHint("このページには位置合わせがありません。"); return; }
        cal.ClearAlignment();
        CalibrationEdited("位置合わせをクリアしました。");
    }
}
