/*
 * Builds the main window's menu bar. BuildMenu creates six top-level menus, wires each item's
 * click to a form method or a `_canvas` call, and attaches them all to `_menu` in one step at the
 * end. The view menu keeps its page-navigation and toggle items in fields. Its snap, formwork and
 * face items hold no state of their own: clicking flips the matching toolbar button, and their
 * check marks are re-read from those buttons each time the menu opens. The license-key entry in
 * the help menu exists only when `_license` is a `KeyLicenseService`.
 */
using ConcreteHelper.App.Dialogs;
using ConcreteHelper.App.Dialogs.AdjustmentDialogs;
using ConcreteHelper.App.Dialogs.FormworkDialogs;
using ConcreteHelper.App.Dialogs.MeasureDrawingDialogs;
using ConcreteHelper.App.Dialogs.PourZoneDialogs;
using ConcreteHelper.App.Dialogs.RebarDialogs;
using ConcreteHelper.App.Import;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Printing;
using ConcreteHelper.App.Project;
using ConcreteHelper.Quantity;
using System.Drawing.Drawing2D;
using System.Runtime.Versioning;

namespace ConcreteHelper.App;

public sealed partial class MainForm : DpiAwareForm
{
    /// <summary>
    /// `_settings`, `_license` and `_menu` are read while this method runs, so they must be
    /// assigned before it is called. Fields used only inside click lambdas, such as `_canvas` and
    /// the toolbar buttons, are read when the item is clicked, not here.
    /// </summary>
    private void BuildMenu()
    {
        var file = new ToolStripMenuItem("ファイル(&F)");
        // Keys given in `ShortcutKeys` work even while the menu is closed, because WinForms routes
        // them through the form's menu strip.
        file.DropDownItems.Add(new ToolStripMenuItem("新規作成(&N)", null, (_, _) => NewFile())
        {
            ShortcutKeys = Keys.Control | Keys.N,
        });
        file.DropDownItems.Add(new ToolStripMenuItem("開く(&O)...", null, (_, _) => OpenFile())
        {
            ShortcutKeys = Keys.Control | Keys.O,
        });
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(new ToolStripMenuItem("上書き保存(&S)", null, (_, _) => Save())
        {
            ShortcutKeys = Keys.Control | Keys.S,
        });
        file.DropDownItems.Add(new ToolStripMenuItem("名前を付けて保存(&A)...", null, (_, _) => SaveAs()));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(new ToolStripMenuItem("PDFを開く(&P)...", null, (_, _) => AddPdf())
        {
            ShortcutKeys = Keys.Control | Keys.Shift | Keys.O,
        });
        file.DropDownItems.Add(new ToolStripSeparator());

        // The output submenu is filled here but added to the file menu only later, so it sits
        // between the PDF entry and the report entries.
        var output = new ToolStripMenuItem("出力(&E)");
        output.DropDownItems.Add(new ToolStripMenuItem("集計表をコピー", null, (_, _) => CopyReport(ReportKind.Summary)));
        output.DropDownItems.Add(new ToolStripMenuItem("部材一覧をコピー", null, (_, _) => CopyReport(ReportKind.Members)));
        output.DropDownItems.Add(new ToolStripSeparator());
        // The bool passed to `CopyFormula` picks the grouping: false copies totals by floor and
        // part, and true copies one figure per member, as the labels say.
        var formula = new ToolStripMenuItem("積算ヘルパーの計算式としてコピー");
        formula.DropDownItems.Add(new ToolStripMenuItem("集計（階×部位）のコンクリート体積", null, (_, _) => CopyFormula(FormulaTarget.Concrete, false)));
        formula.DropDownItems.Add(new ToolStripMenuItem("集計（階×部位）の型枠面積", null, (_, _) => CopyFormula(FormulaTarget.Formwork, false)));
        formula.DropDownItems.Add(new ToolStripSeparator());
        formula.DropDownItems.Add(new ToolStripMenuItem("部材ごとのコンクリート体積", null, (_, _) => CopyFormula(FormulaTarget.Concrete, true)));
        formula.DropDownItems.Add(new ToolStripMenuItem("部材ごとの型枠面積", null, (_, _) => CopyFormula(FormulaTarget.Formwork, true)));
        output.DropDownItems.Add(formula);
        file.DropDownItems.Add(output);
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(new ToolStripMenuItem("帳票の印刷・書き出し(&R)...", null, (_, _) => ShowReports())
        {
            ShortcutKeys = Keys.Control | Keys.P,
        });
        file.DropDownItems.Add(new ToolStripMenuItem("計測図の印刷・書き出し(&M)...", null, (_, _) => ShowMeasureDrawing())
        {
            ShortcutKeys = Keys.Control | Keys.Shift | Keys.P,
        });
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(new ToolStripMenuItem("終了(&X)", null, (_, _) => Close()));
        var edit = new ToolStripMenuItem("編集(&E)");
        // Each call passes the edit menu, a `DrawMode` and its label, in the order the modes
        // appear in the menu.
        ModeMenuItem(edit, DrawMode.Select, "選択");
        ModeMenuItem(edit, DrawMode.Rectangle, "長方形");
        ModeMenuItem(edit, DrawMode.Band, "帯");
        ModeMenuItem(edit, DrawMode.Polygon, "多角形");
        ModeMenuItem(edit, DrawMode.Circle, "円");
        ModeMenuItem(edit, DrawMode.Void, "開口（吹抜け・スラブ開口）");
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(new ToolStripMenuItem("選択中の部材を編集(&E)...", null, (_, _) => EditSelected())
        {
            ShortcutKeys = Keys.F2,
        });
        edit.DropDownItems.Add(new ToolStripMenuItem("選択中の部材を削除(&D)", null, (_, _) => DeleteSelected())
        {
            ShortcutKeys = Keys.Control | Keys.Delete,
        });
        edit.DropDownItems.Add(new ToolStripSeparator());
        // `ShortcutKeyDisplayString` changes only the text shown next to the item, so this item
        // itself responds only to F9.
        edit.DropDownItems.Add(new ToolStripMenuItem("選択中の壁に開口を追加(&K)...", null, (_, _) => AddWallOpening())
        {
            ShortcutKeys = Keys.F9,
            ShortcutKeyDisplayString = "F9 / Ctrl+K",
        });
        edit.DropDownItems.Add(new ToolStripMenuItem("面積を直接入力して部材を追加(&A)...", null, (_, _) => AddDirectAreaMember()));
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(new ToolStripMenuItem("部材を別のページへコピー(&C)...", null, (_, _) => CopyMembersToPages(false))
        {
            ShortcutKeys = Keys.Control | Keys.Shift | Keys.C,
        });

        var view = new ToolStripMenuItem("表示(&V)");
        // The factors 1.25 and 0.8 are reciprocals, so zooming in once and out once gives back the
        // same scale (1.25 × 0.8 = 1.0).
        view.DropDownItems.Add(new ToolStripMenuItem("拡大", null, (_, _) => _canvas.ZoomBy(1.25))
        {
            ShortcutKeys = Keys.Control | Keys.Oemplus,
            ShortcutKeyDisplayString = "Ctrl + +",
        });
        view.DropDownItems.Add(new ToolStripMenuItem("縮小", null, (_, _) => _canvas.ZoomBy(0.8))
        {
            ShortcutKeys = Keys.Control | Keys.OemMinus,
            ShortcutKeyDisplayString = "Ctrl + -",
        });
        // F5 is the only key this item registers; "Ctrl+0" is display text only.
        view.DropDownItems.Add(new ToolStripMenuItem("全体表示", null, (_, _) => _canvas.FitToWindow())
        {
            ShortcutKeys = Keys.F5,
            ShortcutKeyDisplayString = "F5 / Ctrl+0",
        });
        view.DropDownItems.Add(new ToolStripMenuItem("等倍（100%）", null, (_, _) => _canvas.SetZoomPercent(100)));
        view.DropDownItems.Add(new ToolStripSeparator());
        // This item registers no `ShortcutKeys`, so Home appears beside it but the item does not
        // handle the key.
        _firstPageItem = new ToolStripMenuItem("先頭のページ", null, (_, _) => GoToPage(0))
        { ShortcutKeyDisplayString = "Home" };
        // Page moves are relative steps of -1 and +1, unlike the first and last items, which jump
        // to an absolute index.
        _prevPageItem = new ToolStripMenuItem("前のページ", null, (_, _) => MovePage(-1))
        {
            ShortcutKeys = Keys.F3,
            ShortcutKeyDisplayString = "F3 / PageUp",
        };
        _nextPageItem = new ToolStripMenuItem("次のページ", null, (_, _) => MovePage(1))
        {
            ShortcutKeys = Keys.F4,
            ShortcutKeyDisplayString = "F4 / PageDown",
        };
        // `Current` is checked because no project may be open. The last index is `PageCount - 1`:
        // for 5 pages this goes to page 4.
        _lastPageItem = new ToolStripMenuItem("末尾のページ", null, (_, _) =>
        {
            if (Current != null) GoToPage(Current.PageCount - 1);
        })
        { ShortcutKeyDisplayString = "End" };
        view.DropDownItems.Add(_firstPageItem);
        view.DropDownItems.Add(_prevPageItem);
        view.DropDownItems.Add(_nextPageItem);
        view.DropDownItems.Add(_lastPageItem);
        view.DropDownItems.Add(new ToolStripSeparator());
        view.DropDownItems.Add(new ToolStripMenuItem("断面プレビュー(&S)...", null, (_, _) => StartSectionPick())
        {
            ShortcutKeys = Keys.F10,
        });
        view.DropDownItems.Add(new ToolStripMenuItem("打設区画の表示(&Z)...", null, (_, _) => ShowPourZoneView()));
        view.DropDownItems.Add(new ToolStripSeparator());
        // The check starts from the saved setting. The `CheckedChanged` handler is attached after
        // the initializer, so setting this initial value does not trigger a rotation.
        _rotateViewItem = new ToolStripMenuItem("傾きに合わせて表示を回転")
        {
            CheckOnClick = true,
            Checked = _settings.RotateViewWithSkew,
            ToolTipText = "傾き補正の角度だけページ画像を回して、図面が水平に見えるように表示します（保存される座標・計算は変わりません）",
        };
        // Rotation runs before the fit, so `FitToWindow` frames the page as it is now drawn and
        // not at its previous angle.
        _rotateViewItem.CheckedChanged += (_, _) =>
        {
            UpdateViewRotation();
            _canvas.FitToWindow();
        };
        view.DropDownItems.Add(_rotateViewItem);
        _showCalibrationItem = new ToolStripMenuItem("基準線・位置合わせを表示")
        {
            CheckOnClick = true,
            Checked = _settings.ShowCalibration,
            ToolTipText = "傾き補正・X/Y の基準線・位置合わせの線を図面に描きます（設定した中身は変わりません。部材が線に隠れて見づらいときに消してください）",
        };
        // The hint is chosen from the new `Checked` value, so it describes the state the user just
        // switched to.
        _showCalibrationItem.CheckedChanged += (_, _) =>
        {
            UpdateOverlays();
            SetHint(_showCalibrationItem.Checked
                ? "基準線・位置合わせの線を表示します。"
                : "基準線・位置合わせの線を隠しました（設定は残っています）。");
        };
        view.DropDownItems.Add(_showCalibrationItem);
        view.DropDownItems.Add(new ToolStripSeparator());
        // These items have no `CheckOnClick`, so clicking leaves their own check mark alone and
        // only toggles the toolbar button.
        _snapMenuItem = new ToolStripMenuItem("スナップ", null, (_, _) => _snapButton.Checked = !_snapButton.Checked)
        { ToolTipText = "PDF の線の端点・交点と、配置済みの部材の角・辺へ打点を吸着させます" };
        _formworkMenuItem = new ToolStripMenuItem("型枠の表示", null, (_, _) => _formworkButton.Checked = !_formworkButton.Checked)
        {
            ToolTipText = "選んでいる部材が受け持つ型枠を図面に描きます（側面＝太線／下面＝斜線）",
        };
        _faceMenuItem = new ToolStripMenuItem("面の型枠の指定", null, (_, _) => _faceButton.Checked = !_faceButton.Checked)
        {
            ToolTipText = "図面の上で面をクリックして、その面だけ型枠種別（板種）を変えます (Esc で終了)",
        };
        view.DropDownItems.Add(_snapMenuItem);
        view.DropDownItems.Add(_formworkMenuItem);
        view.DropDownItems.Add(_faceMenuItem);
        view.DropDownOpening += (_, _) =>
        {
            // 開く瞬間に現在の状態を反映（外から切り替わっていても整合させる）
            _snapMenuItem.Checked = _snapButton.Checked;
            _formworkMenuItem.Checked = _formworkButton.Checked;
            _faceMenuItem.Checked = _faceButton.Checked;
        };

        // Each calibration has a "Start…Pick" entry that begins a point pick on the drawing and a
        // matching clear entry.
        var drawing = new ToolStripMenuItem("図面(&D)");
        drawing.DropDownItems.Add(new ToolStripMenuItem("傾き補正を設定（水平 2 点）...", null, (_, _) => StartSkewPick()));
        drawing.DropDownItems.Add(new ToolStripMenuItem("傾きをクリア", null, (_, _) => ClearSkew()));
        drawing.DropDownItems.Add(new ToolStripSeparator());
        drawing.DropDownItems.Add(new ToolStripMenuItem("基準線を設定（2 点 → 実寸入力）...", null, (_, _) => StartReferencePick()));
        // `ClearReference` takes an axis, so the X and Y reference lines can be cleared one at a
        // time.
        drawing.DropDownItems.Add(new ToolStripMenuItem("X 方向（横）の基準線をクリア", null, (_, _) => ClearReference(CalibrationAxis.X)));
        drawing.DropDownItems.Add(new ToolStripMenuItem("Y 方向（縦）の基準線をクリア", null, (_, _) => ClearReference(CalibrationAxis.Y)));
        drawing.DropDownItems.Add(new ToolStripSeparator());
        drawing.DropDownItems.Add(new ToolStripMenuItem("位置合わせを設定（2 点 → 建物座標）...", null, (_, _) => StartAlignmentPick()));
        drawing.DropDownItems.Add(new ToolStripMenuItem("位置合わせをクリア", null, (_, _) => ClearAlignment()));
        drawing.DropDownItems.Add(new ToolStripSeparator());
        drawing.DropDownItems.Add(new ToolStripMenuItem("表示中の図面を削除...", null, (_, _) => RemoveCurrentDrawing()));

        // Each entry here opens a settings editor through its own form method; this method only
        // builds the items.
        var setting = new ToolStripMenuItem("設定(&S)");
        setting.DropDownItems.Add(new ToolStripMenuItem("物件情報(&I)...", null, (_, _) => EditProjectInfo()));
        setting.DropDownItems.Add(new ToolStripSeparator());
        setting.DropDownItems.Add(new ToolStripMenuItem("階高の設定(&F)...", null, (_, _) => EditFloors()));
        setting.DropDownItems.Add(new ToolStripMenuItem("部材リストの設定(&T)...", null, (_, _) => EditTemplates()));
        setting.DropDownItems.Add(new ToolStripMenuItem("建具開口の設定(&K)...", null, (_, _) => EditOpeningTemplates()));
        setting.DropDownItems.Add(new ToolStripSeparator());
        setting.DropDownItems.Add(new ToolStripMenuItem("コンクリート種別の設定(&C)...", null, (_, _) => EditGrades()));
        setting.DropDownItems.Add(new ToolStripMenuItem("打設区画の設定(&Z)...", null, (_, _) => EditPourZones()));
        setting.DropDownItems.Add(new ToolStripMenuItem("型枠種別の設定(&W)...", null, (_, _) => EditFormworkTypes()));
        setting.DropDownItems.Add(new ToolStripSeparator());
        setting.DropDownItems.Add(new ToolStripMenuItem("配筋リストの設定(&B)...", null, (_, _) => EditRebarTemplates()));
        setting.DropDownItems.Add(new ToolStripMenuItem("補強筋の種類(&E)...", null, (_, _) => EditRebarSpotKinds()));
        setting.DropDownItems.Add(new ToolStripMenuItem("鉄筋の設定(&R)...", null, (_, _) => EditRebarSettings()));
        setting.DropDownItems.Add(new ToolStripMenuItem("数量の増減(&J)...", null, (_, _) => EditAdjustments()));
        setting.DropDownItems.Add(new ToolStripSeparator());
        setting.DropDownItems.Add(new ToolStripMenuItem("物件の設定(&P)...", null, (_, _) => EditProjectSettings()));

        var help = new ToolStripMenuItem("ヘルプ(&H)");
        help.DropDownItems.Add(new ToolStripMenuItem("操作説明書を開く", null, (_, _) => OpenManual())
        {
            ShortcutKeys = Keys.F1,
        });
        help.DropDownItems.Add(new ToolStripMenuItem("サンプル物件を開く", null, (_, _) => OpenSample()));
        help.DropDownItems.Add(new ToolStripSeparator());
        // The pattern match both tests the license type and binds `key`. The lambda captures
        // `key`, so the dialog gets that same instance every time it opens.
        if (_license is KeyLicenseService key)
        {
            help.DropDownItems.Add(new ToolStripMenuItem("ライセンスキーの入力(&K)...", null, (_, _) =>
            {
                // The `using` disposes the dialog once the modal `ShowDialog` returns.
                // `UpdateTitle` then runs whatever the dialog result was, so the title reflects
                // any license change.
                using var dialog = new ConcreteHelper.App.Dialogs.LicenseKeyDialog(key);
                dialog.ShowDialog(this);
                UpdateTitle();
            }));
            help.DropDownItems.Add(new ToolStripSeparator());
        }
        help.DropDownItems.Add(new ToolStripMenuItem("バージョン情報(&A)...", null, (_, _) =>
        {
            // `AboutDialog` is given `_license` whatever its concrete type, unlike the key dialog,
            // which appears only for `KeyLicenseService`.
            using var dialog = new AboutDialog(_license);
            dialog.ShowDialog(this);
        }));

        // The array order sets the left-to-right order on the menu bar. No menu shows on the bar
        // until this line runs.
        _menu.Items.AddRange([file, edit, view, drawing, setting, help]);
    }
}
