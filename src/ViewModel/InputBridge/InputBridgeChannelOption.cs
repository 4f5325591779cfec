/*
 * Pairs an input-bridge channel's key with its display label.
 */
namespace 光泽度Pro.ViewModel.InputBridge;

public sealed record InputBridgeChannelOption(string Key, string Label);
