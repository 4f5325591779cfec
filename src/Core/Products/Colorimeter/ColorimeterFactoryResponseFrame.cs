/*
 * Factory-response frame record; its base receives kind FactoryResponse, Status truncated to a
 * byte (300 becomes 44), and a fixed zero.
 */
namespace 光泽度Pro.Core.Products.Colorimeter;

public sealed record ColorimeterFactoryResponseFrame(
    byte Command,
    int RawLength,
    byte Operation,
    int Version,
    int Status,
    IReadOnlyList<byte> Payload) : ColorimeterParsedFrame(ColorimeterFrameKind.FactoryResponse, Command, RawLength, (byte)Status, 0);
