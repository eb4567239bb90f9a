/*
 * Yields a brightness that follows a sine of system uptime between 0.55 and 1, with a period of
 * about 1.57 seconds.
 */
using System;

namespace Blitterzone.UI;

public static class UiFocusPulse
{
    public const float BORDER_MIN = 0.55f;
    public const float BORDER_MAX = 1f;

    private const float SPEED = 4f;

    private static double Seconds => Environment.TickCount64 / 1000.0;

    public static float BorderBrightness()
    {
        float t = 0.5f + 0.5f * (float)Math.Sin(Seconds * SPEED);
        return BORDER_MIN + (BORDER_MAX - BORDER_MIN) * t;
    }
}
