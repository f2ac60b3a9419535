/*
 * Declares an internal delegate type that takes no arguments and returns nothing, usable for
 * events.
 */
namespace AutoUpdate
{
    internal delegate void AutoUpdateEvent();
}
