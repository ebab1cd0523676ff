/*
 * Names four status tones, implicitly numbered zero through three.
 */
namespace BrineVel.App;

internal enum UiStatusTone
{
    Success,
    Warning,
    Error,
    Idle
}
