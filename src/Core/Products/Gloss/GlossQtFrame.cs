/*
 * Immutable record holding one frame's command, sub-command, body, raw bytes and CRC result.
 */
namespace 光泽度Pro.Core.Products.Gloss
{
    public sealed record GlossQtFrame(
    byte Command,
    byte SubCommand,
    byte[] Body,
    byte[] Raw,
    bool? CrcValid // null=未知，true/false=已校验
    );
}
