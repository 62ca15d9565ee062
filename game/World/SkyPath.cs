using UnityEngine;

namespace Prinodex.World
{
/// <summary>
/// Where the sun and moons are, by fraction of the day. One place for the arcs so what's drawn and what
/// the sky is lit by can never disagree.
/// </summary>
public static class SkyPath
{
// How far each arc is tilted aside.
private const float SunTilt = 65f;
private const float MoonTilt = 55f;
private const float SmallMoonTilt = 35f;
/// <summary>The fraction of the day the sun is up; the rest is night.</summary>
private const float SunSpan = 2f / 3f;
/// <summary>How far ahead of sunset the big moon rises, as a fraction of the day.</summary>
private const float MoonEarly = .16f;
/// <summary>Where a fraction of the day is along the sun's arc while it's up.</summary>
private static float DayPhase(float fraction)
{
return fraction / SunSpan;
}
/// <summary>Where a fraction of the day is along the night, after sunset.</summary>
private static float NightPhase(float fraction)
{
// Runs 0 to 1 over the last third; the sun adds 1, so phase 1 to 2 puts it below the horizon.
return (fraction - SunSpan) / (1f - SunSpan);
}
private static Vector3 Arc(float phase, float tilt, float heading)
{
float angle = phase * Mathf.PI;
float height = Mathf.Sin(angle);
// Tilt splits the height between y and z; 90 degrees would pass straight overhead.
var arc = new Vector3(Mathf.Cos(angle), height * Mathf.Sin(tilt * Mathf.Deg2Rad), height * Mathf.Cos(tilt * Mathf.Deg2Rad));
return Quaternion.Euler(0f, heading, 0f) * arc;
}
/// <summary>The direction of the sun.</summary>
public static Vector3 Sun(float fraction)
{
return Arc(fraction < SunSpan ? DayPhase(fraction) : 1f + NightPhase(fraction), SunTilt, -38f);
}
/// <summary>The big moon: an arc like the sun's, rising a little before sunset and on its own
/// heading.</summary>
public static Vector3 Moon(float fraction)
{
float span = .6533333f;
// The moon's cycle starts at 2/3 - 0.16 ≈ 0.507 and it stays up while shifted is under span.
float shifted = Mathf.Repeat(fraction - (SunSpan - MoonEarly), 1f);
return Arc(shifted < span ? shifted / span : 1f + (shifted - span) / (1f - span), MoonTilt, 150f);
}
/// <summary>The small moon, by time in seconds, on a cycle of its own.</summary>
public static Vector3 SmallMoon(double seconds)
{
// Phase 0 to 2 per 1332 s, so the small moon is up for the first 666 s of each cycle.
double phase = seconds / 1332d;
return Arc((float)((phase - System.Math.Floor(phase)) * 2d), SmallMoonTilt, 70f);
}
}
}
