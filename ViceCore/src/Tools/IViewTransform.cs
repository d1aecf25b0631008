using Vice.Core.Maths;

namespace Vice.Core.Tools
{
    /// <summary>
    /// represents view transformation on certain window (view);
    /// </summary>
    public interface IViewTransform
    {
        /// <summary>
        /// Maps a view position to world coordinates at the current Zoom.
        /// </summary>
        Vector2 ViewToWorld(Vector2 pos);
        float Zoom { get; }
    }
}
