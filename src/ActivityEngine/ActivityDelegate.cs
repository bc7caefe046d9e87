/*
 * Defines the callback shape for handling one activity, which is passed as an untyped object.
 */
namespace VALRELIO.Services.AccessGate.Common.ActivityEngine
{
    public delegate void ActivityDelegate(object activity);
}
