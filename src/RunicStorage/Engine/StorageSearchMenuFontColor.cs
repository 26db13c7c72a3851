/*
 * Lists thirteen storage search menu font colors numbered 0 to 12, with LightGray as the default.
 */
namespace RunicStorage.Engine;

internal enum StorageSearchMenuFontColor
{
    LightGray = 0,
    White = 1,
    Gold = 2,
    Yellow = 3,
    Orange = 4,
    Red = 5,
    Pink = 6,
    Purple = 7,
    Blue = 8,
    Cyan = 9,
    Turquoise = 10,
    Green = 11,
    Lime = 12,
}
