/*
 * One measurement waiting in the batch send queue, holding its display fields and the context used
 * to send it; only SendStatus notifies bindings when changed.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace 光泽度Pro.Core.InputBridge.Models;

/// <summary>
/// 批量发送队列中的一条测量数据。
/// </summary>
public sealed class InputBridgeQueueItem : ObservableObject
{
    /// <summary>
    /// New items start in the pending state.
    /// </summary>
    private string _sendStatus = "待发送";

    public DateTime CreatedAt { get; set; }
    public string SampleId { get; set; } = "";
    public string Value { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Result { get; set; } = "";
    public string Preview { get; set; } = "";
    public InputBridgeContext Context { get; set; } = new();

    public string SendStatus
    {
        get => _sendStatus;
        set => SetProperty(ref _sendStatus, value);
    }
}
