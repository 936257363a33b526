/*
 * Carries the member side of the main window. It adds members drawn on the canvas or entered
 * through dialogs, and selects them from the canvas or the side list. It also edits, deletes and
 * reorders members, adds wall openings, copies members to other pages, sets formwork types on
 * single faces and places rebar spots. Canvas clicks arrive in OnPageClick, which chooses between
 * face mode, spot placement, spot selection and member selection. The selection lives in
 * _canvas.Selection and is mirrored into _memberList, with _syncing keeping the list's change
 * event from echoing back. Each change to the project ends in ProjectEdited, which refreshes the
 * side list, the spot list and the canvas.
 */
using ConcreteHelper.App.Dialogs;
using ConcreteHelper.App.Forms;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App;

// MainForm のうち部材の追加・選択・編集・削除、部材一覧、壁の開口、コピー、面の型枠、補強筋を担う部分。
public sealed partial class MainForm
{
    private readonly ToolStripComboBox _templateBox = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Width = 150, ToolTipText = "新しい部材の初期値にする部材テンプレート",
    };
    /// <summary>
    /// Its Tag holds the on/off state of spot placement as a boxed bool. Code reads it with "is
    /// true", so a null Tag counts as off.
    /// </summary>
    private readonly ToolStripSplitButton _spotButton = new("補強筋")
    {
        ToolTipText = "床・基礎に補強筋の印を置きます（▼で種類の選択と一覧）",
    };
    private readonly ListView _memberList = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
    };
    /// <summary>
    /// The spot kind that new spots use; SetSpotMode resets it when it has been removed from the
    /// project.
    /// </summary>
    private RebarSpotKind? _spotKind;
    /// <summary>
    /// The open spot list window, or null. Only one exists at a time, and its FormClosed handler
    /// clears this field.
    /// </summary>
    private RebarSpotListDialog? _spotList;
    /// <summary>
    /// True while code changes the list's selection, so SelectedIndexChanged does not copy a
    /// half-built selection back onto the canvas.
    /// </summary>
    private bool _syncing;

    private void BuildToolBarExtras()
    {
        _toolBar.Items.Add(new ToolStripSeparator());
        _toolBar.Items.Add(new ToolStripLabel("テンプレート:"));
        _toolBar.Items.Add(_templateBox);
        // The hosted combo box takes the window's font, so its Japanese items render like the rest.
        _templateBox.Font = Font;
        _toolBar.Items.Add(_spotButton);
        // The button part toggles spot mode. The arrow part rebuilds the kind menu each time it
        // opens, so kinds added or removed since then appear.
        _spotButton.ButtonClick += (_, _) => SetSpotMode(_spotButton.Tag is not true);
        _spotButton.DropDownOpening += (_, _) => FillSpotMenu();
        FillSpotMenu();
    }

    private void BuildSidePanel()
    {
        _memberList.Columns.Add("名称", 80);
        _memberList.Columns.Add("部位", 56);
        _memberList.Columns.Add("体積 m³", 64, HorizontalAlignment.Right);
        _memberList.Columns.Add("型枠 m²", 60, HorizontalAlignment.Right);
        var bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top };
        // MoveSelected(-1, true) moves the member to the top of the order; the tooltip states that
        // the upper member wins where members overlap.
        bar.Items.Add(new ToolStripButton("先頭", null, (_, _) => MoveSelected(-1, true)) { ToolTipText = "いちばん上へ（重なりは上の部材が優先）" });
        bar.Items.Add(new ToolStripButton("↑", null, (_, _) => MoveSelected(-1, false)) { ToolTipText = "1 つ上へ" });
        bar.Items.Add(new ToolStripButton("↓", null, (_, _) => MoveSelected(1, false)) { ToolTipText = "1 つ下へ" });
        bar.Items.Add(new ToolStripButton("末尾", null, (_, _) => MoveSelected(1, true)) { ToolTipText = "いちばん下へ" });
        bar.Items.Add(new ToolStripSeparator());
        bar.Items.Add(new ToolStripButton("編集", null, (_, _) => EditSelected()) { ToolTipText = "選択中の部材を編集 (F2)" });
        ToolbarStyle.Apply(bar);
        _memberList.SelectedIndexChanged += (_, _) =>
        {
            // Ignored while _syncing, because the loops in RefreshSidePanel and SelectMembers
            // raise this event once for each item they select.
            if (_syncing) return;
            _canvas.Selection.Clear();
            // Each item's Tag is the Member it lists, so the canvas selection becomes exactly the
            // list selection.
            _canvas.Selection.AddRange(_memberList.SelectedItems.Cast<ListViewItem>().Select(i => (Member)i.Tag));
            _canvas.Invalidate();
        };
        _memberList.DoubleClick += (_, _) => EditSelected();
        _side.Controls.Add(_memberList);
        _side.Controls.Add(bar);
        RefreshSidePanel();
    }

    /// <summary>Lists the shown page's members in Order with their quantities, keeping the selection.</summary>
    private void RefreshSidePanel()
    {
        // The template selection is kept across the rebuild. If the kept template is gone,
        // SelectedIndex becomes -1 and the first entry, no template, is chosen.
        var keep = _templateBox.SelectedItem;
        _templateBox.Items.Clear();
        _templateBox.Items.Add("（テンプレートなし）");
        foreach (var t in _project.Templates.OrderBy(t => t.Order)) _templateBox.Items.Add(t);
        _templateBox.SelectedItem = keep;
        if (_templateBox.SelectedIndex < 0) _templateBox.SelectedIndex = 0;

        // Drops members that were deleted from the project, so they cannot stay selected on the
        // canvas.
        _canvas.Selection.RemoveAll(m => !_project.Members.Contains(m));
        _syncing = true;
        _memberList.BeginUpdate();
        _memberList.Items.Clear();
        // Only members of the shown drawing and page are listed, in the order MembersOn returns.
        foreach (var m in _project.MembersOn(Current, _canvas.PageIndex))
        {
            // A void's volume column shows its gross volume with a minus sign, such as −0.360,
            // because that volume is subtracted; its formwork column stays empty. Solid members
            // show TotalM3 to three places and formwork to two.
            var item = new ListViewItem(new[]
            {
                m.Name, m.IsVoid ? "開口" : _project.FindKind(m.KindId)?.Name ?? "",
                m.IsVoid ? $"−{_calculator.Of(m).GrossM3:0.000}" : $"{_calculator.Of(m).TotalM3:0.000}",
                m.IsVoid ? "" : $"{_calculator.FormworkOf(m).TotalM2:0.00}",
            }) { Tag = m };
            if (!m.Visible) item.ForeColor = SystemColors.GrayText;
            // Selected is set while _syncing is true, so the list follows the canvas without
            // firing back.
            _memberList.Items.Add(item).Selected = _canvas.Selection.Contains(m);
        }
        _memberList.EndUpdate();
        _syncing = false;
        if (_spotList is null) return;
        // The selected spot is read before the spot list refreshes and written back afterwards,
        // since the list's SpotSelected handler can change it during the refresh.
        var spot = _canvas.SelectedSpot;
        _spotList.Refresh(spot);
        _canvas.SelectedSpot = spot;
    }

    private void SelectMembers(IEnumerable<Member> members)
    {
        var list = members.ToList();
        _canvas.Selection.Clear();
        _canvas.Selection.AddRange(list);
        _syncing = true;
        // Items are matched to members by reference through their Tag. Selected members on other
        // pages stay selected on the canvas but have no list item.
        foreach (ListViewItem item in _memberList.Items) item.Selected = list.Contains((Member)item.Tag);
        _syncing = false;
        _canvas.Invalidate();
    }

    private void SelectSpot(RebarSpot? spot)
    {
        _canvas.SelectedSpot = spot;
        _spotList?.SelectSpot(spot);
        _canvas.Invalidate();
    }

    private void MoveSelected(int direction, bool toEdge)
    {
        // Only the first selected member moves. Direction -1 is up and 1 is down, and toEdge moves
        // the member all the way in that direction.
        if (_canvas.Selection.FirstOrDefault() is not { } m) { SetHint("並べ替える部材を選んでください。"); return; }
        if (!CanWorkOnPage("部材の並べ替え")) return;
        // ProjectEdited runs only when the move returns true, so a move that changes nothing
        // leaves the project clean.
        if (toEdge ? _project.MoveMemberToEdge(m, direction) : _project.MoveMember(m, direction)) ProjectEdited();
    }

    private void OnPageClick(PointF p, MouseEventArgs e)
    {
        // Face mode takes every click; only a left click picks a face, and other buttons do
        // nothing.
        if (_faceButton.Checked) { if (e.Button == MouseButtons.Left) PickFace(p); return; }
        if (e.Button == MouseButtons.Right)
        {
            // A right click deletes the spot under the pointer, if there is one, and does nothing
            // else.
            if (_canvas.SpotAt(p) is not { } hit) return;
            if (!CanWorkOnPage("補強筋の削除")) return;
            hit.Member.RebarSpots.Remove(hit.Spot);
            SelectSpot(null);
            ProjectEdited();
            SetHint($"{hit.Member.Name} の補強筋を 1 か所消しました。");
            return;
        }
        if (e.Button != MouseButtons.Left) return;
        // In spot mode a left click only places a spot.
        if (_spotButton.Tag is true) { PlaceSpot(p); return; }
        // A click on a spot wins over the member under it: both the spot's member and the spot are
        // selected.
        if (_canvas.SpotAt(p) is { } spot) { SelectMembers([spot.Member]); SelectSpot(spot.Spot); return; }
        SelectSpot(null);
        var member = _canvas.MemberAt(p);
        // A double click edits the member under the pointer; on empty space it does nothing more.
        if (e.Clicks >= 2) { if (member is not null) { SelectMembers([member]); EditMember(member); } return; }
        if (ModifierKeys.HasFlag(Keys.Control))
        {
            if (member is null) return;
            var list = _canvas.Selection.ToList();
            // Ctrl+click toggles. Remove returns false when the member was not selected, so it is
            // added instead. A Ctrl+click on empty space leaves the selection alone.
            if (!list.Remove(member)) list.Add(member);
            SelectMembers(list);
        }
        else SelectMembers(member is null ? [] : [member]);
    }

    // ---- new members ----------------------------------------------------

    /// <summary>The floor new members go on: that of the page's last member, else the floor at level 0.</summary>
    private Floor? CurrentFloor =>
        _project.FindFloor(_project.MembersOn(Current, _canvas.PageIndex).LastOrDefault()?.FloorId ?? Guid.Empty)
        ?? _project.OrderedFloors.FirstOrDefault(f => f.LevelMm == 0) ?? _project.OrderedFloors.FirstOrDefault();

    /// <summary>A new member from the chosen template, the current floor, the default grade and the kind's formwork type.</summary>
    private Member NewMember(ShapeKind shape, bool isVoid)
    {
        // CurrentFloor tries the floor of the page's last member, then the floor at level 0, then
        // the first floor. With no floor at all it is null, which gives Guid.Empty and a height of
        // 3000 mm.
        var floor = CurrentFloor;
        var m = new Member
        {
            DrawingId = Current!.Id, PageIndex = _canvas.PageIndex, Shape = shape, IsVoid = isVoid,
            FloorId = floor?.Id ?? Guid.Empty, HeightMm = floor?.DefaultHeightMm ?? 3000, ConcreteGradeId = _project.DefaultGradeId,
        };
        // A void gets only its name here: no kind, template or formwork type.
        if (isVoid) { m.Name = _project.NextVoidName(); return m; }
        // The first kind is a default that the template may override. The kind is then looked up
        // again, falling back to the first kind when the template's id is not found.
        m.KindId = _project.OrderedKinds.First().Id;
        (_templateBox.SelectedItem as MemberTemplate)?.ApplyTo(m);
        var kind = _project.FindKind(m.KindId) ?? _project.OrderedKinds.First();
        // The kind's formwork type is used only when the template left the formwork type unset.
        if (m.FormworkTypeId == Guid.Empty) m.FormworkTypeId = kind.DefaultFormworkTypeId;
        // The name is taken after the kind is final, so the numbering uses that kind.
        m.Name = _project.NextMemberName(kind);
        return m;
    }

    private void AddDrawnMember(ShapeKind shape, List<PointF> points, bool isVoid)
    {
        var m = NewMember(shape, isVoid);
        m.Points.AddRange(points);
        // A void takes the levels of the member it is drawn in, so an opening in a slab cuts that slab.
        var center = new PointF(points.Average(p => p.X), points.Average(p => p.Y));
        if (isVoid && _canvas.MemberAt(center, x => !x.IsVoid) is { } host)
        {
            m.FloorId = host.FloorId;
            m.Basis = host.Basis;
            m.LevelMm = host.LevelMm;
            m.HeightMm = host.HeightMm;
        }
        AddWithDialog(m);
        // Outside Select mode, drawing starts again so several members of one shape can be drawn
        // in a row.
        if (_mode != DrawMode.Select) StartDraw();
    }

    private void AddWithDialog(Member m)
    {
        // When the page has no calibration, the dialog gets a default PageCalibration.
        using var dialog = new MemberDialog(m, _project, Calibration ?? new PageCalibration(), m.IsVoid ? "開口の追加" : "部材の追加");
        // On Cancel the member is discarded; it was never added to the project.
        if (dialog.ShowDialog(this) != DialogResult.OK) { SetHint("追加を取り消しました。"); return; }
        _project.AddMember(m);
        SelectMembers([m]);
        ProjectEdited();
        SetHint($"{m.Name} を追加しました。");
    }

    private void AddDirectAreaMember()
    {
        SetMode(DrawMode.Select);
        // The mode is reset to Select first. A direct-area member is created with no points and
        // goes straight to the dialog.
        if (CanWorkOnPage("部材の追加")) AddWithDialog(NewMember(ShapeKind.DirectArea, false));
    }

    // ---- editing --------------------------------------------------------

    private PdfDocumentSource? DrawingOf(Member m) => _project.Drawings.FirstOrDefault(d => d.Id == m.DrawingId);

    private void EditSelected()
    {
        if (_canvas.Selection.FirstOrDefault() is { } m) EditMember(m);
        else SetHint("編集する部材を選んでください（選択モードで部材をクリック）。");
    }

    /// <summary>Edits a copy, so Cancel leaves the member as it was; wall openings follow their wall.</summary>
    private void EditMember(Member member)
    {
        if (!CanWorkOnPage("部材の編集")) return;
        // The calibration comes from the member's own drawing and page, which may differ from the
        // ones shown.
        var cal = _project.TryGetCalibration(DrawingOf(member), member.PageIndex) ?? new PageCalibration();
        // The dialog edits a clone; the member itself changes only after OK, through
        // CopyPropertiesFrom.
        var copy = member.Clone();
        // The uncovered top area and the names of the members covering it are passed to the
        // dialog, with the names joined by ・.
        var (topM2, covering) = _calculator.UncoveredTopOf(member);
        using (var dialog = new MemberDialog(copy, _project, cal, "部材の編集", _calculator.FormworkOf(member).AutomaticM2,
                   topM2, string.Join("・", covering.Select(c => c.Name))))
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
        member.CopyPropertiesFrom(copy);
        // Re-lays every affected opening: the edited member itself if it is an opening, and each
        // opening whose parent is the edited member. ToList gathers the matches first. Only
        // openings whose parent is still a band wall are re-laid, so a wall's changed length,
        // thickness or alignment carries over to its openings.
        foreach (var opening in _project.Members.Where(o => o.IsVoid && (o == member || o.ParentMemberId == member.Id)).ToList())
            if (_project.FindMember(opening.ParentMemberId ?? Guid.Empty) is { Shape: ShapeKind.Band } wall) PlaceOpening(opening, wall, cal);
        ProjectEdited();
        SetHint($"{member.Name} を更新しました。");
    }

    private void DeleteSelected()
    {
        var doomed = _canvas.Selection.ToList();
        if (doomed.Count == 0) { SetHint("削除する部材を選んでください。"); return; }
        if (!CanWorkOnPage("部材の削除")) return;
        // Openings of the selected walls that are not selected themselves are deleted too, so none
        // is left pointing at a removed parent. For example, two walls with three such openings
        // deletes five members.
        var openings = _project.Members.Where(m => m.ParentMemberId is { } p && doomed.Any(d => d.Id == p) && !doomed.Contains(m)).ToList();
        var text = $"選択中の部材 {doomed.Count} 件を削除します。" +
            (openings.Count > 0 ? $"\nその壁の開口 {openings.Count} 件も一緒に削除します。" : "") + "\nよろしいですか。";
        if (MessageBox.Show(this, text, "部材の削除", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        foreach (var m in doomed.Concat(openings)) _project.RemoveMember(m);
        SelectMembers([]);
        ProjectEdited();
        SetHint($"{doomed.Count + openings.Count} 件を削除しました。");
    }

    // ---- wall openings and copies ---------------------------------------

    /// <summary>Lays a wall opening on its wall: the stretch of the centreline from its offset, as thick as the wall.</summary>
    private static void PlaceOpening(Member opening, Member wall, PageCalibration cal)
    {
        // The opening takes the wall's thickness and alignment, and its points are replaced by the
        // stretch of the wall's centreline, so it lies exactly over the wall.
        opening.WidthMm = wall.WidthMm;
        opening.Align = wall.Align;
        opening.Points.Clear();
        opening.Points.AddRange(MemberGeometry.WallOpeningCenterline(wall, opening.OffsetMm, opening.OpeningWidthMm, cal));
    }

    private void AddWallOpening()
    {
        SetMode(DrawMode.Select);
        // The list pattern matches only a selection of exactly one band member that is not a void.
        if (_canvas.Selection is not [{ Shape: ShapeKind.Band, IsVoid: false } wall])
        {
            SetHint("開口を入れる壁（帯で描いた壁）を 1 つだけ選んでから実行してください。");
            return;
        }
        if (!CanWorkOnPage("壁の開口", true)) return;
        var cal = Calibration!;
        _canvas.PickPoints(2, i => $"壁の開口：壁に沿って開口の{(i == 0 ? "始まり" : "終わり")}をクリック", p =>
        {
            // A click that cannot be placed along the wall counts as offset 0. The dialog starts
            // at the smaller offset and uses the distance as the width, so clicks at 3200 and 1200
            // give offset 1200 and width 2000.
            double a = MemberGeometry.OffsetAlongWall(wall, p[0], cal) ?? 0, b = MemberGeometry.OffsetAlongWall(wall, p[1], cal) ?? 0;
            using var dialog = new WallOpeningDialog(wall, _project, cal, Math.Min(a, b), Math.Abs(b - a));
            if (dialog.ShowDialog(this) != DialogResult.OK) { SetHint("開口の追加を取り消しました。"); return; }
            var floor = _project.FindFloor(wall.FloorId);
            var opening = new Member
            {
                DrawingId = wall.DrawingId, PageIndex = wall.PageIndex, Name = dialog.OpeningName, IsVoid = true,
                ParentMemberId = wall.Id, Shape = ShapeKind.Band, KindId = wall.KindId, FloorId = wall.FloorId,
                OffsetMm = dialog.OffsetMm, OpeningWidthMm = dialog.WidthMm, Basis = LevelBasis.Bottom,
                LevelMm = MemberGeometry.AbsoluteLevels(wall, floor).bottom - (floor?.LevelMm ?? 0) + dialog.SillMm,
                HeightMm = dialog.HeightMm, Memo = dialog.TemplateName ?? "",
            };
            PlaceOpening(opening, wall, cal);
            _project.AddMember(opening);
            SelectMembers([opening]);
            ProjectEdited();
            SetHint($"{wall.Name} に開口 {opening.Name} を追加しました。");
        });
    }

    private void CopyMembersToPages(bool wholePageFirst)
    {
        SetMode(DrawMode.Select);
        if (Current is not { } doc) { SetHint("先に ファイル > PDFを開く で図面を追加してください。"); return; }
        var onPage = _project.MembersOn(doc, _canvas.PageIndex).ToList();
        if (onPage.Count == 0) { SetHint("このページにはコピーする部材がありません。"); return; }
        using var dialog = new MemberCopyDialog(_project, doc, _canvas.PageIndex, _canvas.Selection.Count, onPage.Count, wholePageFirst, _license);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Copies either every member on the page or the selected ones on it; selected members on
        // other pages are never copied.
        var sources = dialog.CopyWholePage ? onPage : onPage.Where(_canvas.Selection.Contains).ToList();
        int unlinked = 0;
        foreach (var page in dialog.TargetPages)
        {
            // Both the source and target calibrations go to MemberCopy.Clone, which reports
            // through cut how many openings lost their wall link. These counts add up over all
            // target pages.
            var clones = MemberCopy.Clone(sources, dialog.TargetDrawing, page, dialog.TargetFloorId, Calibration,
                _project.TryGetCalibration(dialog.TargetDrawing, page), out int cut);
            clones.ForEach(_project.AddMember);
            unlinked += cut;
        }
        ProjectEdited();
        MessageBox.Show(this, $"{sources.Count} 件の部材を {dialog.TargetPages.Count} ページへコピーしました。" +
            (unlinked > 0 ? $"\n親の壁を一緒にコピーしなかった開口 {unlinked} 件は、壁とのつながりを外しました。" : ""),
            "部材のコピー", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // ---- face formwork ---------------------------------------------------

    /// <summary>The outline edge under the pointer is a side face; a click inside the outline is the bottom.</summary>
    private void PickFace(PointF p)
    {
        Member? member = null;
        int face = FaceFormwork.Unassigned;
        // The search starts at the canvas tolerance, so only edges within that distance count, and
        // each closer edge replaces the best one found so far.
        double best = _canvas.Tolerance;
        foreach (var m in _canvas.VisibleMembers.Where(m => !m.IsVoid))
        {
            var o = _canvas.OutlineOf(m);
            // Outlines with fewer than three points are skipped.
            for (int i = 0; o.Count >= 3 && i < o.Count; i++)
            {
                // The modulo wraps the closing edge: with four points, i = 3 joins point 3 back to
                // point 0.
                double d = PdfCanvas.DistanceToSegment(p, o[i], o[(i + 1) % o.Count]);
                // A circle has one side face, index 0; other shapes use the edge index as the face
                // index.
                if (d <= best) { best = d; member = m; face = m.Shape == ShapeKind.Circle ? 0 : i; }
            }
        }
        // Only when no edge is close enough does a click inside a solid member pick its bottom
        // face.
        if (member is null && _canvas.MemberAt(p, m => !m.IsVoid) is { } inside) { member = inside; face = FaceFormwork.Bottom; }
        if (member is null) { SetHint("面の型枠：部材の辺（側面）か内側（下面）をクリックしてください（Esc で終了）。"); return; }
        if (!CanWorkOnPage("面の型枠の指定")) return;
        SelectMembers([member]);
        // Null when the face has no type of its own and so uses the member's formwork type.
        var current = member.FaceFormworkTypes.FirstOrDefault(f => f.FaceIndex == face)?.FormworkTypeId;
        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripLabel(face == FaceFormwork.Bottom ? $"{member.Name} の下面" : $"{member.Name} の側面 {face + 1}"));
        // The first entry clears the face's own type so the face falls back to the member's type,
        // whose name the entry shows.
        menu.Items.Add(new ToolStripMenuItem($"（部材の型枠：{_project.FormworkTypeOf(member).Name}）", null,
            (_, _) => SetFaceType(member, face, null)) { Checked = current is null });
        foreach (var type in _project.OrderedFormworkTypes)
            menu.Items.Add(new ToolStripMenuItem(type.Name, Swatch(FormworkColorOf(type)), (_, _) => SetFaceType(member, face, type))
            { Checked = current == type.Id });
        // Disposal is posted to the message loop, so the menu is not disposed during its own
        // Closed event.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        // The menu opens at the cursor, with the position converted into canvas coordinates.
        menu.Show(_canvas, _canvas.PointToClient(Cursor.Position));
    }

    private void SetFaceType(Member member, int face, FormworkType? type)
    {
        // Removing first keeps at most one entry per face. A null type only removes the entry,
        // which restores the member's type.
        member.FaceFormworkTypes.RemoveAll(f => f.FaceIndex == face);
        if (type is not null) member.FaceFormworkTypes.Add(new FaceFormwork(face, type.Id));
        ProjectEdited();
        // The hint numbers side faces from 1, so face index 0 shows as 側面 1.
        SetHint($"{member.Name} の{(face == FaceFormwork.Bottom ? "下面" : $"側面 {face + 1}")}を「{type?.Name ?? "部材の型枠"}」にしました。");
    }

    private static Bitmap Swatch(Color color)
    {
        // A 12×12 colour square; the caller owns the bitmap and hands it to a menu item.
        var bmp = new Bitmap(12, 12);
        using var g = Graphics.FromImage(bmp);
        g.Clear(color);
        // DrawRectangle with width and height 11 covers pixels 0 through 11, which draws the
        // border on the bitmap's outer edge.
        g.DrawRectangle(Pens.Gray, 0, 0, 11, 11);
        return bmp;
    }

    // ---- rebar spots ------------------------------------------------------

    private void FillSpotMenu()
    {
        _spotButton.DropDownItems.Clear();
        foreach (var kind in _project.OrderedRebarSpotKinds)
        {
            // Choosing a kind both selects it and turns spot mode on; the current kind is shown
            // checked.
            _spotButton.DropDownItems.Add(new ToolStripMenuItem($"{kind.Name}（{kind.Size} ×{kind.BarsPerSpot} 本）", Swatch(kind.Color),
                (_, _) => { _spotKind = kind; SetSpotMode(true); }) { Checked = kind == _spotKind });
        }
        // With no kinds a disabled placeholder is shown. The separator and the list entry below
        // are added in every case.
        if (_spotButton.DropDownItems.Count == 0) _spotButton.DropDownItems.Add(new ToolStripMenuItem("（補強筋の種類がありません）") { Enabled = false });
        _spotButton.DropDownItems.Add(new ToolStripSeparator());
        _spotButton.DropDownItems.Add(new ToolStripMenuItem("補強筋の一覧...", null, (_, _) => ShowSpotList()));
    }

    private void SetSpotMode(bool on)
    {
        // A kind that was deleted from the project is dropped, and then the first kind in order is
        // taken if none is set.
        if (_spotKind is not null && !_project.RebarSpotKinds.Contains(_spotKind)) _spotKind = null;
        _spotKind ??= _project.OrderedRebarSpotKinds.FirstOrDefault();
        // Turning spot mode on with no kind stops here with a hint and leaves the mode unchanged;
        // turning it off always goes ahead.
        if (on && _spotKind is null) { SetHint("補強筋の種類がありません。設定 > 補強筋の種類 で追加してください。"); return; }
        bool was = _spotButton.Tag is true;
        _spotButton.Tag = on;
        _spotButton.Invalidate();
        // Turning on sets Select mode and clears face mode, so only one way of handling clicks is
        // active. Turning off restores the mode hint only when spot mode was on, so an off-to-off
        // call keeps the current hint.
        if (on)
        {
            SetMode(DrawMode.Select);
            _faceButton.Checked = false;
            SetHint($"補強筋（{_spotKind!.Name}）：床か基礎の中をクリックして置きます。右クリックで印を消します（Esc で終了）");
        }
        else if (was) SetHint(ModeTips[_mode]);
    }

    private void PlaceSpot(PointF p)
    {
        if (!CanWorkOnPage("補強筋の配置")) return;
        // A new RebarCalculator decides which members can hold spots; a click outside any such
        // member places nothing.
        if (_canvas.MemberAt(p, new RebarCalculator(_project).CanPlaceSpots) is not { } host)
        {
            SetHint("補強筋は床（スラブ）か基礎の中をクリックして置きます。");
            return;
        }
        // The spot is stored at the page point the canvas reported for the click.
        var spot = new RebarSpot { KindId = _spotKind!.Id, Point = p };
        host.RebarSpots.Add(spot);
        SelectMembers([host]);
        ProjectEdited();
        // SelectSpot runs after ProjectEdited, so the refreshed spot list can select the new spot.
        SelectSpot(spot);
        SetHint($"{host.Name} に {_spotKind.Name} を置きました（この部材で {host.RebarSpots.Count} か所目）。");
    }

    private void ShowSpotList()
    {
        // Only one spot list exists; a second request brings it to the front.
        if (_spotList is not null) { _spotList.Activate(); return; }
        _spotList = new RebarSpotListDialog(_project, new RebarCalculator(_project));
        _spotList.SpotSelected += (_, spot) => { _canvas.SelectedSpot = spot; _canvas.Invalidate(); };
        // Removing spots in the list goes through ProjectEdited like any other edit.
        _spotList.SpotsRemoved += ProjectEdited;
        _spotList.RevealRequested += member =>
        {
            // The selected spot is captured before ShowDrawing refreshes the views, and re-applied
            // after the member is selected.
            var spot = _canvas.SelectedSpot;
            // The drawing and page change only when the member is on another page, so revealing a
            // member on the shown page keeps the view.
            if (DrawingOf(member) is { } doc && (doc != Current || member.PageIndex != _canvas.PageIndex)) ShowDrawing(doc, member.PageIndex);
            SelectMembers([member]);
            SelectSpot(spot);
        };
        // Clearing the field lets the next request build a new list.
        _spotList.FormClosed += (_, _) => _spotList = null;
        _spotList.Show(this);
    }
}
