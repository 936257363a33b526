using ConcreteHelper.App.Model;

namespace ConcreteHelper.App.Dialogs;

public sealed partial class MemberDialog
{
    /// <summary>
    /// A void placed in a wall: its parent is a band drawn wall, so the dialog shows the offset and
    /// opening width along that wall instead of a band width.
    /// </summary>
    private bool IsWallOpening =>
        _member.IsVoid && _member.ParentMemberId is { } parentId
        && _project.FindMember(parentId) is { Shape: ShapeKind.Band };
}
