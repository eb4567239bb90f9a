/*
 * Builds polyline flight paths for aliens and samples them by distance travelled. Each factory
 * assembles a waypoint list, typically lead-in points, a spiral from AppendGrowingLoop whose
 * radius grows as it turns, an approach point and a final point at or near home. FromWaypoints
 * turns a list into an EntryPath with precomputed cumulative segment lengths. Dive corridors come
 * back as raw waypoint lists, which FromCorridor wraps. Callers advance a distance and call
 * SampleAtDistance for position and SampleDirection for heading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Blitterzone.Aliens;

/// <summary>
/// Formation attack patterns — wide arcs and long dives, not tight corkscrews.
/// All viewport-relative; scale with width and height.
/// </summary>
public enum EntryPattern
{
    /// <summary>Large side-entry loop sweep.</summary>
    Classic,

    /// <summary>Side lead-in into a wide outward loop, then back to home.</summary>
    CrissCross,

    /// <summary>Extended top-dip swoop with large left/right bow.</summary>
    AllFromTop,

    /// <summary>Deep side sweep that crosses the battlefield before entering.</summary>
    SideSweep,

    /// <summary>Bottom-corner arc (home left → approach from right, etc.).</summary>
    MirroredBottom
}

/// <summary>
/// Polyline path sampled by arc-length at constant speed.
/// </summary>
public sealed class EntryPath
{
    /// <summary>
    /// _cumulativeLengths[i] is the path length from the first point to point i, so it starts at 0
    /// and never decreases.
    /// </summary>
    private readonly Vector2[] _points;
    private readonly float[] _cumulativeLengths;
    /// <summary>
    /// FromWaypoints floors this at 1 for any non-empty path, so a path whose points all coincide
    /// still reports length 1; only an empty path reports 0.
    /// </summary>
    private readonly float _totalLength;

    private EntryPath(Vector2[] points, float[] cumulativeLengths, float totalLength)
    {
        _points = points;
        _cumulativeLengths = cumulativeLengths;
        _totalLength = totalLength;
    }

    public float Length => _totalLength;

    public Vector2 SampleAtDistance(float distance)
    {
        if (_points.Length == 0)
        {
            return Vector2.Zero;
        }

        if (distance <= 0f)
        {
            return _points[0];
        }

        // Distances at or past the end clamp to the last point.
        if (distance >= _totalLength)
        {
            return _points[^1];
        }

        // A linear scan finds the first segment whose cumulative end reaches the distance, then
        // interpolates within it; e.g. cumulative [0, 100, 250] and distance 175 picks the segment
        // from point 1 to point 2 with t = 75 / 150 = 0.5.
        for (int i = 1; i < _cumulativeLengths.Length; i++)
        {
            if (distance <= _cumulativeLengths[i])
            {
                float segmentStart = _cumulativeLengths[i - 1];
                float segmentLength = _cumulativeLengths[i] - segmentStart;
                // Zero-length segments from repeated waypoints give t = 0 instead of dividing by
                // zero.
                float t = segmentLength > 0f
                    ? (distance - segmentStart) / segmentLength
                    : 0f;
                return Vector2.Lerp(_points[i - 1], _points[i], t);
            }
        }

        // Reached when _totalLength was raised to 1 above the real summed length and the distance
        // falls between the two.
        return _points[^1];
    }

    /// <summary>Unit tangent along the path (for ship banking).</summary>
    public Vector2 SampleDirection(float distance)
    {
        // A central difference over 12 units of path; near either end one probe clamps to the
        // endpoint, so the tangent comes from a shorter span.
        const float probe = 6f;
        var behind = SampleAtDistance(distance - probe);
        var ahead = SampleAtDistance(distance + probe);
        var tangent = ahead - behind;
        // When both probes land on the same point the direction falls back to straight down, +Y.
        if (tangent.LengthSquared() < 0.0001f)
        {
            return new Vector2(0f, 1f);
        }

        tangent.Normalize();
        return tangent;
    }

    /// <summary>Wide outward loop entry from left or right (classic arcade sweep).</summary>
    public static EntryPath FromSide(bool fromLeft, Vector2 home, int virtualWidth, int virtualHeight)
    {
        // Enters 80 units beyond the chosen edge, cuts in, then spirals 1.85 turns with the radius
        // growing from 60 to 160 around a centre at 34% or 66% of the width before easing to home.
        float loopY = virtualHeight * 0.38f;
        float startRadius = 60f;
        float endRadius = 160f;
        float centerX = fromLeft ? virtualWidth * 0.34f : virtualWidth * 0.66f;
        float centerY = loopY + 40f;
        float startAngle = fromLeft ? MathF.PI : 0f;
        // The sign of the sweep sets the turning direction, and it flips with the entry side so
        // the two sides mirror each other.
        float sweep = (fromLeft ? 1f : -1f) * MathF.PI * 2f * 1.85f;

        var waypoints = new List<Vector2>(64)
        {
            new(fromLeft ? -80f : virtualWidth + 80f, loopY - 40f),
            new(fromLeft ? 180f : virtualWidth - 180f, loopY + 10f),
            new(centerX + MathF.Cos(startAngle) * startRadius, centerY + MathF.Sin(startAngle) * startRadius)
        };

        AppendGrowingLoop(waypoints, new Vector2(centerX, centerY), startRadius, endRadius, startAngle, sweep, 40);
        // The approach point lies 60% of the way across and 40% of the way down toward home; e.g.
        // centre (435, 313) and home (600, 48) give (534, 207).
        waypoints.Add(new Vector2(
            MathHelper.Lerp(centerX, home.X, 0.6f),
            MathHelper.Lerp(centerY, home.Y, 0.4f)));
        waypoints.Add(home);

        return FromWaypoints(waypoints);
    }

    /// <summary>Wide loop from top — large left and right sweeps before settling at home.</summary>
    public static EntryPath FromTop(bool fromLeftHalf, Vector2 home, int virtualWidth)
    {
        // Enters 90 units above the screen and spirals 2.75 turns around a centre fixed at Y =
        // 340, whatever the screen height.
        float entryX = fromLeftHalf ? virtualWidth * 0.28f : virtualWidth * 0.72f;
        float startRadius = 65f;
        float endRadius = 200f;
        float centerX = fromLeftHalf ? virtualWidth * 0.36f : virtualWidth * 0.64f;
        float centerY = 340f;
        // -π/2 puts the spiral's first point straight above its centre, at Y = 340 − 65 = 275.
        float startAngle = -MathF.PI / 2f;
        float sweep = (fromLeftHalf ? 1f : -1f) * MathF.PI * 2f * 2.75f;

        var waypoints = new List<Vector2>(80)
        {
            new(entryX, -90f),
            new(entryX + (fromLeftHalf ? 40f : -40f), 140f),
            new(centerX + MathF.Cos(startAngle) * startRadius, centerY + MathF.Sin(startAngle) * startRadius)
        };

        AppendGrowingLoop(waypoints, new Vector2(centerX, centerY), startRadius, endRadius, startAngle, sweep, 48);
        waypoints.Add(new Vector2(
            MathHelper.Lerp(centerX, home.X, 0.5f),
            MathHelper.Lerp(centerY, home.Y, 0.4f)));
        waypoints.Add(home);

        return FromWaypoints(waypoints);
    }

    /// <summary>Simple straight dive from the top toward home (fallback attack).</summary>
    public static EntryPath FromTopDirect(bool fromLeftHalf, Vector2 home, int virtualWidth)
    {
        // Only four points: entry above the screen, a 40-unit kink at Y = 140, a point 55% across
        // and halfway down, then home.
        float entryX = fromLeftHalf ? virtualWidth * 0.28f : virtualWidth * 0.72f;
        float kinkX = entryX + (fromLeftHalf ? 40f : -40f);

        return FromWaypoints(new List<Vector2>(8)
        {
            new(entryX, -90f),
            new(kinkX, 140f),
            new(MathHelper.Lerp(kinkX, home.X, 0.55f), MathHelper.Lerp(140f, home.Y, 0.5f)),
            home
        });
    }

    /// <summary>Aimed lead from spawn toward a player snapshot, then runs past and exits.</summary>
    public static List<Vector2> BuildAimedDiveCorridor(
        Vector2 leadStart,
        Vector2 aimPoint,
        int virtualHeight)
    {
        // The direction falls back to straight down when the aim point is within 1 unit of the
        // start.
        var roughDir = aimPoint - leadStart;
        if (roughDir.LengthSquared() < 1f)
        {
            roughDir = new Vector2(0f, 1f);
        }
        else
        {
            roughDir.Normalize();
        }

        // After renormalising, Y stays just under 0.35 (about 0.33 at worst), so an upward or
        // sideways aim still becomes a downward dive.
        if (roughDir.Y < 0.35f)
        {
            roughDir.Y = 0.35f;
            roughDir.Normalize();
        }

        // Travel is chosen so the exit lands at Y = virtualHeight + 160 unless the 80-unit floor
        // applies; e.g. height 720, aim Y 500 and direction Y 0.5 give 380 / 0.5 = 760 units.
        float distToAim = MathF.Max(virtualHeight + 160f - aimPoint.Y, 80f);
        float travel = distToAim / roughDir.Y;
        var exitPoint = aimPoint + roughDir * travel;

        return new List<Vector2>(4)
        {
            leadStart,
            Vector2.Lerp(leadStart, aimPoint, 0.35f),
            aimPoint,
            exitPoint
        };
    }

    /// <summary>
    /// Rises from below a bottom corner through three lead-in points, then spirals 2.25 turns
    /// around a centre at 55% of the height, starting down-left of it (135°) or down-right (45°).
    /// </summary>
    public static EntryPath FromBottomCorner(bool fromLeft, Vector2 home, int virtualWidth, int virtualHeight)
    {
        float startRadius = 65f;
        float endRadius = 200f;
        float centerX = fromLeft ? virtualWidth * 0.32f : virtualWidth * 0.68f;
        float centerY = virtualHeight * 0.55f;
        float startAngle = fromLeft ? MathF.PI * 0.75f : MathF.PI * 0.25f;
        float sweep = (fromLeft ? 1f : -1f) * MathF.PI * 2f * 2.25f;

        var waypoints = new List<Vector2>(80)
        {
            new(fromLeft ? -60f : virtualWidth + 60f, virtualHeight + 80f),
            new(fromLeft ? 140f : virtualWidth - 140f, virtualHeight - 40f),
            new(fromLeft ? 280f : virtualWidth - 280f, virtualHeight * 0.72f),
            new(centerX + MathF.Cos(startAngle) * startRadius, centerY + MathF.Sin(startAngle) * startRadius)
        };

        AppendGrowingLoop(waypoints, new Vector2(centerX, centerY), startRadius, endRadius, startAngle, sweep, 48);
        waypoints.Add(new Vector2(
            MathHelper.Lerp(centerX, home.X, 0.5f),
            MathHelper.Lerp(centerY, home.Y, 0.45f)));
        waypoints.Add(home);

        return FromWaypoints(waypoints);
    }

    public static EntryPath CrissCrossFromSide(bool homeOnLeft, Vector2 home, int virtualWidth, int virtualHeight)
    {
        // The entry side is opposite the home side, so the alien crosses the screen; the spiral
        // centre is always at mid-width.
        bool fromLeft = !homeOnLeft;
        float loopY = virtualHeight * 0.4f;
        float startRadius = 55f;
        float endRadius = 150f;
        float centerX = virtualWidth * 0.5f;
        float centerY = loopY + 60f;
        float startAngle = fromLeft ? MathF.PI : 0f;
        float sweep = (fromLeft ? 1f : -1f) * MathF.PI * 2f * 2f;

        var waypoints = new List<Vector2>(72)
        {
            new(fromLeft ? -80f : virtualWidth + 80f, loopY - 60f),
            new(fromLeft ? virtualWidth * 0.25f : virtualWidth * 0.75f, loopY),
            new(virtualWidth * 0.5f, loopY + 20f),
            new(centerX + MathF.Cos(startAngle) * startRadius, centerY + MathF.Sin(startAngle) * startRadius)
        };

        AppendGrowingLoop(waypoints, new Vector2(centerX, centerY), startRadius, endRadius, startAngle, sweep, 40);
        waypoints.Add(new Vector2(
            MathHelper.Lerp(centerX, home.X, 0.55f),
            MathHelper.Lerp(centerY, home.Y, 0.4f)));
        waypoints.Add(home);

        return FromWaypoints(waypoints);
    }

    public static EntryPath FromTopWide(bool fromLeftHalf, Vector2 home, int virtualWidth, int lane)
    {
        // Lane 1 is the unshifted case; each lane step moves the entry 18 units and the spiral
        // centre 30 units sideways, and lowers the centre by 40. E.g. lane 2 gives a laneOffset of
        // 120.
        float laneOffset = (lane - 1) * 120f;
        float entryX = (fromLeftHalf ? virtualWidth * 0.22f : virtualWidth * 0.78f) + laneOffset * 0.15f;
        float startRadius = 70f;
        float endRadius = 220f;
        float centerX = (fromLeftHalf ? virtualWidth * 0.34f : virtualWidth * 0.66f) + laneOffset * 0.25f;
        // The clamp keeps the spiral centre at least 180 units from each side.
        centerX = MathHelper.Clamp(centerX, 180f, virtualWidth - 180f);
        float centerY = 280f + lane * 40f;
        float startAngle = -MathF.PI / 2f;
        float sweep = (fromLeftHalf ? 1f : -1f) * MathF.PI * 2f * 2.4f;

        var waypoints = new List<Vector2>(80)
        {
            new(entryX, -100f)
        };

        waypoints.Add(new Vector2(entryX + (fromLeftHalf ? 50f : -50f), 120f + lane * 30f));
        waypoints.Add(new Vector2(centerX + MathF.Cos(startAngle) * startRadius, centerY + MathF.Sin(startAngle) * startRadius));

        AppendGrowingLoop(waypoints, new Vector2(centerX, centerY), startRadius, endRadius, startAngle, sweep, 48);
        waypoints.Add(new Vector2(
            MathHelper.Lerp(centerX, home.X, 0.5f),
            MathHelper.Lerp(centerY, home.Y, 0.4f)));
        waypoints.Add(home);

        return FromWaypoints(waypoints);
    }

    public static EntryPath FromSideSweep(bool fromLeft, Vector2 home, int virtualWidth, int virtualHeight)
    {
        float loopY = virtualHeight * 0.36f;
        float startRadius = 50f;
        float endRadius = 140f;
        // The spiral centre sits past mid-width on the far side from the entry edge (62% of the
        // width when entering from the left), so the lead-in crosses the middle first.
        float centerX = fromLeft ? virtualWidth * 0.62f : virtualWidth * 0.38f;
        float centerY = loopY + 80f;
        float startAngle = fromLeft ? MathF.PI : 0f;
        float sweep = (fromLeft ? 1f : -1f) * MathF.PI * 2f * 1.6f;

        var waypoints = new List<Vector2>(72)
        {
            new(fromLeft ? -90f : virtualWidth + 90f, loopY - 80f),
            new(fromLeft ? 200f : virtualWidth - 200f, loopY - 20f),
            new(fromLeft ? virtualWidth * 0.45f : virtualWidth * 0.55f, loopY + 40f),
            new(fromLeft ? virtualWidth * 0.7f : virtualWidth * 0.3f, loopY + 70f),
            new(centerX + MathF.Cos(startAngle) * startRadius, centerY + MathF.Sin(startAngle) * startRadius)
        };

        AppendGrowingLoop(waypoints, new Vector2(centerX, centerY), startRadius, endRadius, startAngle, sweep, 36);
        waypoints.Add(new Vector2(
            MathHelper.Lerp(centerX, home.X, 0.55f),
            MathHelper.Lerp(centerY, home.Y, 0.4f)));
        waypoints.Add(home);

        return FromWaypoints(waypoints);
    }

    /// <summary>
    /// Voluntary dive: launch → steep lead → dramatic loop → diagonal crossing → bottom exit.
    /// </summary>
    public static List<Vector2> BuildDiveCorridor(
        Vector2 leadStart,
        bool fromLeftHalf,
        int virtualWidth,
        int virtualHeight)
    {
        // side is +1 for the left half and -1 otherwise, and flips every sideways offset and sweep
        // below.
        float side = fromLeftHalf ? 1f : -1f;
        float crossY = virtualHeight * 0.42f;
        // The crossing point is pushed 420 units toward the far side and clamped into that half;
        // e.g. width 1280 and leadStart X 300 give 720, inside the range 704 to 1120.
        float crossX = fromLeftHalf
            ? MathHelper.Clamp(leadStart.X + 420f, virtualWidth * 0.55f, virtualWidth - 160f)
            : MathHelper.Clamp(leadStart.X - 420f, 160f, virtualWidth * 0.45f);
        float loopCentreX = fromLeftHalf
            ? MathHelper.Clamp(leadStart.X - 80f, 140f, virtualWidth * 0.4f)
            : MathHelper.Clamp(leadStart.X + 80f, virtualWidth * 0.6f, virtualWidth - 140f);
        float loopCentreY = crossY;
        float exitX = MathHelper.Clamp(loopCentreX + side * 40f, 120f, virtualWidth - 120f);

        var waypoints = new List<Vector2>(96)
        {
            leadStart,
            new(leadStart.X + side * 40f, leadStart.Y + 120f),
            new(leadStart.X + side * 120f, leadStart.Y + 220f),
            new(MathHelper.Lerp(leadStart.X, crossX, 0.45f), crossY - 40f),
            new(crossX, crossY)
        };

        // First loop: 1.15 turns with the radius growing from 70 to 95, centred 70 units back
        // toward the start side and 30 below the crossing point.
        AppendGrowingLoop(
            waypoints,
            new Vector2(crossX - side * 70f, crossY + 30f),
            70f,
            95f,
            fromLeftHalf ? 0f : MathF.PI,
            side * MathF.PI * 2f * 1.15f,
            28);

        waypoints.Add(new Vector2(
            MathHelper.Lerp(crossX, loopCentreX, 0.5f),
            crossY + 160f));
        waypoints.Add(new Vector2(loopCentreX, loopCentreY + 220f));

        // Second loop starts above its centre (-π/2) and makes 1.05 turns with the radius growing
        // from 60 to 80, before the vertical run to the exit.
        AppendGrowingLoop(
            waypoints,
            new Vector2(loopCentreX + side * 50f, loopCentreY + 280f),
            60f,
            80f,
            -MathF.PI / 2f,
            side * MathF.PI * 2f * 1.05f,
            24);

        waypoints.Add(new Vector2(exitX, virtualHeight * 0.78f));
        // The final point is 160 units below the screen, so the path ends off screen.
        waypoints.Add(new Vector2(exitX, virtualHeight + 160f));

        return waypoints;
    }

    public static EntryPath FromCorridor(List<Vector2> corridor)
    {
        // FromWaypoints copies the list into an array, so later changes to the corridor list do
        // not alter the path.
        ArgumentNullException.ThrowIfNull(corridor);
        return FromWaypoints(corridor);
    }

    /// <summary>Dip from above with a wide finishing arc before homing.</summary>
    public static EntryPath DiveReturnFromTop(float entryX, Vector2 home, bool fromLeftHalf)
    {
        // Ends 24 units above home rather than at it, and uses fixed Y values (100, 260, 300) that
        // do not depend on screen height.
        float side = fromLeftHalf ? 1f : -1f;
        return FromWaypoints(new List<Vector2>(24)
        {
            new(entryX, -120f),
            new(entryX + side * 20f, 100f),
            new(entryX + side * 40f, 260f),
            new(MathHelper.Lerp(entryX, home.X, 0.45f), MathHelper.Lerp(300f, home.Y, 0.35f)),
            new(MathHelper.Lerp(entryX, home.X, 0.8f), home.Y - 50f),
            new(home.X, home.Y - 24f)
        });
    }

    private static void AppendGrowingLoop(
        List<Vector2> waypoints,
        Vector2 centre,
        float startRadius,
        float endRadius,
        float startAngle,
        float sweepRadians,
        int segments)
    {
        // Starts at i = 1 so the point at startAngle, which callers add themselves, is not
        // duplicated; with 40 segments and 1.85 turns each step turns 16.65° and grows the radius
        // by 1/40 of the range.
        for (int i = 1; i <= segments; i++)
        {
            float t = i / (float)segments;
            float angle = startAngle + sweepRadians * t;
            float radius = MathHelper.Lerp(startRadius, endRadius, t);
            waypoints.Add(new Vector2(
                centre.X + MathF.Cos(angle) * radius,
                centre.Y + MathF.Sin(angle) * radius));
        }
    }

    private static EntryPath FromWaypoints(List<Vector2> waypoints)
    {
        if (waypoints.Count == 0)
        {
            // An empty path samples as Vector2.Zero and reports a length of 0.
            return new EntryPath(Array.Empty<Vector2>(), Array.Empty<float>(), 0f);
        }

        var points = waypoints.ToArray();
        var cumulative = new float[points.Length];
        float total = 0f;
        cumulative[0] = 0f;

        for (int i = 1; i < points.Length; i++)
        {
            // Lengths are straight-line distances between consecutive points, so curves are
            // measured only as finely as their segment count.
            total += Vector2.Distance(points[i - 1], points[i]);
            cumulative[i] = total;
        }

        // The floor of 1 keeps a single-point or all-coincident path from reporting length 0.
        return new EntryPath(points, cumulative, Math.Max(total, 1f));
    }
}
