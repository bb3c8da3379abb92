using System;
using System.Numerics;

namespace TelreLin.Game.Menu
{
    /// <summary>
    /// Where a click meets the book that is open in front of the camera: a ray through the click is met against
    /// the book's two triangles as the player sees them, and the point it meets is turned into page units.
    /// </summary>
    public static class BookPicking
    {
        /// <summary>The corners of the book: its outer edge and its spine, at the top and at the bottom.</summary>
        public static readonly Vector3 OuterTop = new(-5.3f, 0.5f, 2.75f);
        public static readonly Vector3 SpineTop = new(0.0f, 0.4f, 2.75f);
        public static readonly Vector3 OuterBottom = new(-5.3f, 0.5f, -2.75f);
        public static readonly Vector3 SpineBottom = new(0.0f, 0.4f, -2.75f);

        /// <summary>
        /// The page position under a screen point, reading the screen back to space through the inverse of the
        /// projection, or <c>null</c> where the ray misses the book.
        /// </summary>
        public static Vector2? ToPage(Matrix4x4 viewProjection, Vector3 camera, Vector2 point, Vector2 screen)
        {
            // Both sides of the screen must be positive. Because the test is negated, a NaN size
            // is refused too. A view-projection with no inverse cannot be read back, so the click
            // misses.
            if (!(screen.X > 0.0f && screen.Y > 0.0f) ||
                !Matrix4x4.Invert(viewProjection, out Matrix4x4 inverse))
            {
                return null;
            }

            // The click becomes device coordinates at the far plane, depth 1. Y is flipped because
            // screen y grows downward. On an 800 by 600 screen, (400, 300) maps to (0, 0).
            Vector4 far = Vector4.Transform(new Vector4(
                point.X / screen.X * 2.0f - 1.0f, 1.0f - point.Y / screen.Y * 2.0f, 1.0f, 1.0f), inverse);
            // A W of zero would divide by zero in the perspective divide below.
            if (far.W == 0.0f)
            {
                return null;
            }

            // This direction is left unnormalised. Meet only tests t against zero, so the length
            // does not matter.
            Vector3 direction = new Vector3(far.X, far.Y, far.Z) / far.W - camera;
            // The book is split into two triangles along the diagonal from SpineTop to
            // OuterBottom. The second triangle is tried only where the first one misses.
            Vector3? at = Meet(camera, direction, OuterTop, SpineTop, OuterBottom)
                          ?? Meet(camera, direction, SpineTop, SpineBottom, OuterBottom);

            return at is { } world ? FromWorld(world) : null;
        }

        /// <summary>The page position of a point on the book, in the units the picture draws it in.</summary>
        public static Vector2 FromWorld(Vector3 at) => new(
            (0.03f - at.X / 5.3f) * 0.97f * 1024.0f, (2.75f - at.Z) / 5.5f * 1024.0f);

        /// <summary>Where a ray meets a triangle, by the Möller–Trumbore intersection test.</summary>
        private static Vector3? Meet(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 edgeA = b - a;
            Vector3 edgeB = c - a;

            Vector3 pvec = Vector3.Cross(direction, edgeB);
            float determinant = Vector3.Dot(edgeA, pvec);
            // A determinant near zero means the ray runs parallel to the triangle's plane.
            if (MathF.Abs(determinant) < 1e-9f)
            {
                return null;
            }

            Vector3 tvec = origin - a;
            float u = Vector3.Dot(tvec, pvec) / determinant;
            Vector3 qvec = Vector3.Cross(tvec, edgeA);
            float v = Vector3.Dot(direction, qvec) / determinant;
            float t = Vector3.Dot(edgeB, qvec) / determinant;

            // u and v must lie inside the triangle, and t must be zero or more, so a hit behind
            // the camera does not count.
            return u >= 0.0f && v >= 0.0f && u + v <= 1.0f && t >= 0.0f ? origin + direction * t : null;
        }
    }
}
