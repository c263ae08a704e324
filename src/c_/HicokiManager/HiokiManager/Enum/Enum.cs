/*
 * Sample rates that the controller maps to and from FAST, MED and SLOW.
 */
namespace HiokiManager.Enum
{
    public enum SampleRate3544
    {
        Fast,
        Medium,
        Slow
    }
}
