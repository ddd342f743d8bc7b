/* Stand-in for the maker's native VisionCore.dll, which can't be had here: the five align
 * functions that NativeAligner imports, computed from the points passed in. Angles are radians,
 * counter-clockwise. The build compiles it into a shared object named VisionCore.dll. */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>

typedef struct { double X, Y, T; } AlignData;
typedef struct { double X, Y; } PointData;
typedef struct { int32_t Count; PointData **Points; } PointsData;

#define ICP_MAX_ROUNDS 100

static PointData *CopyPoints(const PointsData *points)
{
    PointData *copy = malloc(sizeof(PointData) * (points->Count > 0 ? points->Count : 1));
    for (int i = 0; i < points->Count; ++i)
        copy[i] = *points->Points[i];
    return copy;
}

static PointData Centroid(const PointData *points, int count)
{
    PointData centroid = { 0.0, 0.0 };
    for (int i = 0; i < count; ++i)
    {
        centroid.X += points[i].X / count;
        centroid.Y += points[i].Y / count;
    }
    return centroid;
}

/* The least-squares rotation that turns src about its centroid onto tgt about its, paired by index. */
static double Rotation(const PointData *src, const PointData *tgt, int count)
{
    PointData srcCentroid = Centroid(src, count), tgtCentroid = Centroid(tgt, count);
    double cross = 0.0, dot = 0.0;
    for (int i = 0; i < count; ++i)
    {
        double sx = src[i].X - srcCentroid.X, sy = src[i].Y - srcCentroid.Y;
        double tx = tgt[i].X - tgtCentroid.X, ty = tgt[i].Y - tgtCentroid.Y;
        cross += sx * ty - sy * tx;
        dot += sx * tx + sy * ty;
    }
    return atan2(cross, dot);
}

/* Rotates the points about center by angle, then moves center onto destination. */
static void Transform(PointData *points, int count, double angle, PointData center, PointData destination)
{
    double c = cos(angle), s = sin(angle);
    for (int i = 0; i < count; ++i)
    {
        double x = points[i].X - center.X, y = points[i].Y - center.Y;
        points[i].X = destination.X + c * x - s * y;
        points[i].Y = destination.Y + s * x + c * y;
    }
}

AlignData AlignT(PointsData *sourcePoints, PointsData *targetPoints)
{
    PointData *src = CopyPoints(sourcePoints), *tgt = CopyPoints(targetPoints);
    AlignData result = { 0.0, 0.0, Rotation(src, tgt, sourcePoints->Count) };
    free(src);
    free(tgt);
    return result;
}

/* Iterative closest point: pairs each source point with its nearest target point, solves and
 * applies the rotation and translation, and repeats until the pairs stop changing. */
AlignData AlignT_ICP(PointsData *sourcePoints, PointsData *targetPoints)
{
    int count = sourcePoints->Count, targetCount = targetPoints->Count;
    PointData *src = CopyPoints(sourcePoints), *tgt = CopyPoints(targetPoints);
    PointData *paired = malloc(sizeof(PointData) * (count > 0 ? count : 1));
    int *pairs = calloc(count > 0 ? count : 1, sizeof(int));
    AlignData result = { 0.0, 0.0, 0.0 };

    /* Starts with the centroids together, so that the first pairs are not thrown off by the shift. */
    Transform(src, count, 0.0, Centroid(src, count), Centroid(tgt, targetCount));

    for (int round = 0; round < ICP_MAX_ROUNDS; ++round)
    {
        int changed = (round == 0);
        for (int i = 0; i < count; ++i)
        {
            int nearest = 0;
            double nearestDist = INFINITY;
            for (int j = 0; j < targetCount; ++j)
            {
                double dist = hypot(tgt[j].X - src[i].X, tgt[j].Y - src[i].Y);
                if (dist < nearestDist)
                {
                    nearest = j;
                    nearestDist = dist;
                }
            }
            changed |= (pairs[i] != nearest);
            pairs[i] = nearest;
            paired[i] = tgt[nearest];
        }
        if (!changed)
            break;

        double angle = Rotation(src, paired, count);
        Transform(src, count, angle, Centroid(src, count), Centroid(paired, count));
        result.T += angle;
    }

    free(src);
    free(tgt);
    free(paired);
    free(pairs);
    return result;
}

AlignData AlignXY_MultiPoints(PointsData *sourcePoints, PointsData *targetPoints)
{
    PointData *src = CopyPoints(sourcePoints), *tgt = CopyPoints(targetPoints);
    PointData srcCentroid = Centroid(src, sourcePoints->Count), tgtCentroid = Centroid(tgt, targetPoints->Count);
    AlignData result = { tgtCentroid.X - srcCentroid.X, tgtCentroid.Y - srcCentroid.Y, 0.0 };
    free(src);
    free(tgt);
    return result;
}

AlignData AlignXY_SinglePoint(PointData *sourcePoint, PointData *targetPoint)
{
    AlignData result = { targetPoint->X - sourcePoint->X, targetPoint->Y - sourcePoint->Y, 0.0 };
    return result;
}

/* p + d - R(angle)p: with p the reference centroid and d the measured offset, both about the theta
 * origin, this moves the reference centroid, turned by the angle about that origin, onto the
 * measured one. */
AlignData HeadAlignXY(double angleRadian, PointData *sourcePoint, PointData *targetPoint)
{
    double c = cos(angleRadian), s = sin(angleRadian);
    double px = sourcePoint->X, py = sourcePoint->Y;
    AlignData result = { px + targetPoint->X - (c * px - s * py), py + targetPoint->Y - (s * px + c * py), 0.0 };
    return result;
}
