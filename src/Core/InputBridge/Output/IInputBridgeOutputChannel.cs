using 光泽度Pro.Core.InputBridge.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace 光泽度Pro.Core.InputBridge.Output;

/// <summary>
/// 智能输入桥输出通道。
/// </summary>
public interface IInputBridgeOutputChannel
{
    /// <summary>
    /// 渠道唯一标识，与设置中的 OutputChannel 对应。
    /// </summary>
    string ChannelKey { get; }

    /// <summary>
    /// 输出一次模板展开后的内容。
    /// </summary>
    Task<InputBridgeOutputResult> SendAsync(
        IReadOnlyList<InputBridgeOutputAction> actions,
        InputBridgeSettingsData settings,
        InputBridgeContext context,
        string preview,
        CancellationToken cancellationToken);
}
