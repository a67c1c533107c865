/*
 * Names the ways recording can be set, from not recording at all to sessions.
 */
namespace Garmeza.Gui.Views;

public enum RecordWay
{
    DontRecord,
    ScreenshotsOnly,
    Replays,
    Matches,
    Sessions,
    NotRecorded,
}
