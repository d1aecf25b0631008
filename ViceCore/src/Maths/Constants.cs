/*
 * Single-precision angle constants; RadiansToDegrees is the reciprocal, about 57.2958.
 */
using System;

namespace Vice.Core.Maths
{
    public static class Constants
    {
        public const float Tau = (float)Math.PI * 2f;
        public const float DegreesToRadians = (float)Math.PI / 180f;
        public const float RadiansToDegrees = 1f / DegreesToRadians;
    }
}
