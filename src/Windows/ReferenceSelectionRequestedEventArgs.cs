using System;

namespace PhotoAny.Windows;

/// <summary>
/// 表示 PDF 参考组件选择请求的事件参数
/// </summary>
public sealed class ReferenceSelectionRequestedEventArgs : EventArgs
{
    /// <summary>
    /// 初始化选择请求事件参数
    /// </summary>
    /// <param name="isToggleRequested">是否请求取反当前图元选择</param>
    /// <param name="keepExistingSelection">是否保留已有选择集合</param>
    public ReferenceSelectionRequestedEventArgs(bool isToggleRequested, bool keepExistingSelection)
    {
        // Toggle and keep-existing are separate flags, and a handler receives both together.
        IsToggleRequested = isToggleRequested;
        KeepExistingSelection = keepExistingSelection;
    }

    /// <summary>
    /// 获取是否请求取反当前图元选择
    /// </summary>
    public bool IsToggleRequested { get; }

    /// <summary>
    /// 获取是否保留已有选择集合
    /// </summary>
    public bool KeepExistingSelection { get; }
}
