using System;

namespace PhotoAny.Windows;

/// <summary>
/// 表示 PDF 参考组件移动偏移的事件参数
/// </summary>
public sealed class ReferenceMoveDeltaEventArgs : EventArgs
{
    /// <summary>
    /// 初始化移动偏移事件参数
    /// </summary>
    /// <param name="deltaX">横向逻辑坐标偏移</param>
    /// <param name="deltaY">纵向逻辑坐标偏移</param>
    public ReferenceMoveDeltaEventArgs(double deltaX, double deltaY)
    {
        // Offsets are in logical coordinates, not pixels, and are relative to the previous
        // position, not absolute.
        DeltaX = deltaX;
        DeltaY = deltaY;
    }

    /// <summary>
    /// 获取横向逻辑坐标偏移
    /// </summary>
    public double DeltaX { get; }

    /// <summary>
    /// 获取纵向逻辑坐标偏移
    /// </summary>
    public double DeltaY { get; }
}
