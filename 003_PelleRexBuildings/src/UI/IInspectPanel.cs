/*
 * Contract: open on one factory entity, close, and report whether open.
 */
namespace PelleRex.Buildings.UI;

// 由 InspectPanelRouter 打开/关闭的检查窗口。
internal interface IInspectPanel
{
    bool Opened { get; }

    void Open(PlanetFactory factory, int entityId);

    void Close();
}
