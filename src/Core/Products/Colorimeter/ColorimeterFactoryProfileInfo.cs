/*
 * Immutable positional record holding one profile entry's fields, compared by value.
 */
namespace 光泽度Pro.Core.Products.Colorimeter;

public sealed record ColorimeterFactoryProfileInfo(int Profile, int ObserverCode, int ActiveProfile, int Order, bool IsValid, uint Crc32, int Status);
