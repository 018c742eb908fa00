/*
 * Names seven visual button styles, from Primary to Dark.
 */
namespace MyDataDocs.App;

internal enum ButtonKind
{
    Primary,
    Secondary,
    Ghost,
    Segment,
    Chip,
    Tab,
    Dark
}
