/*
 * Pairs a face index with a formwork type Guid; negative indexes act as markers.
 */
namespace ConcreteHelper.App.Model;

/// <summary>ひとつの面に割り当てられた型枠の種類。</summary>
public sealed record FaceFormwork(int FaceIndex, Guid FormworkTypeId)
{
    public const int Bottom = -1;      // 底面
    public const int Unassigned = -2;  // 面は存在するが、まだ型枠を当てていない
}
