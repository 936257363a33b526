/*
 * Opens views over the current drawing and page: the measure drawing dialog, the section preview
 * built from two clicked points, and the pour-zone view. Each action checks its preconditions
 * first and reports a failure through SetHint instead of opening a window. The section window is
 * modeless and owned by the form, while the other two are modal and disposed on return.
 */
using ConcreteHelper.App.Printing;
using ConcreteHelper.App.Project;
using ConcreteHelper.App.Views;

namespace ConcreteHelper.App;

// MainForm のうち計測図、断面プレビュー、打設区画の表示を担う部分。
public sealed partial class MainForm
{
    private void ShowMeasureDrawing()
    {
        using var dialog = new MeasureDrawingDialog(_project, Current, _canvas.PageIndex, _license);
        dialog.ShowDialog(this);
    }

    /// <summary>切断線の 2 点を拾い、その断面を別窓で見せる。</summary>
    private void StartSectionPick()
    {
        // The drawing is captured here, so the pick callback uses the drawing that was open when
        // picking began.
        if (Current is not { } doc)
        {
            SetHint("断面プレビュー: 先に図面を開いてください。");
            return;
        }
        if (Calibration is not { IsCalibrated: true })
        {
            SetHint("断面プレビュー: このページは縮尺が未設定です。図面メニューの「基準線を設定」で縮尺を合わせてください。");
            return;
        }
        // The page is also read before picking, so the section is cut on the page that was shown
        // when picking started.
        int page = _canvas.PageIndex;
        // The prompt function gets the index of the point being picked: 0 for the start, 1 for the
        // end.
        _canvas.PickPoints(2, i => i == 0
                ? "断面プレビュー: 切断線の始点をクリックしてください"
                : "断面プレビュー: 切断線の終点をクリックしてください",
            points =>
            {
                var line = new SectionLine(doc.Id, page, points[0], points[1]);
                var model = SectionBuilder.Build(_project, doc, line.Page, line.A, line.B);
                // Build returns null for a line too short to cut, which is a different case from
                // IsEmpty (a valid line that meets no member).
                if (model is null)
                {
                    SetHint("断面プレビュー: 切断線が短すぎます。離れた 2 点をクリックしてください。");
                    return;
                }
                if (model.IsEmpty)
                {
                    SetHint("断面プレビュー: 切断線に掛かる部材がありません。");
                    return;
                }
                // Replaces the pick prompt with the tip of the current mode.
                SetHint(ModeTips[_mode]);
                // Show rather than ShowDialog, so several section windows can stay open beside the
                // main form.
                new SectionWindow(model, _project.DisplayName, _license).Show(this);
            });
    }

    private void ShowPourZoneView()
    {
        // Pour zones are checked before the drawing, so a project without zones gets that message
        // even with no drawing open.
        if (!_project.UsesPourZones)
        {
            SetHint("打設区画がありません。設定メニューの「打設区画の設定」で区画を作り、部材に割り当ててください。");
            return;
        }
        if (Current is not { } doc)
        {
            SetHint("打設区画の表示: 先に図面を開いてください。");
            return;
        }
        using var window = new PourZoneViewWindow(_project, _calculator, doc, _canvas.PageIndex);
        window.ShowDialog(this);
    }
}
