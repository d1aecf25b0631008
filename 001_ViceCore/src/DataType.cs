using System;
using System.Windows;

namespace Vice.Core
{
    public enum FrameOrigin
    {
        Face,
        Corner,
        Centre
    }
    /// <summary>
    /// ModelSegment and Frame are explicitly set to 20 and 21. They do not follow List.
    /// </summary>
    public enum DataType
    {
        None = 0,
        Integer,
        Float,
        Bool,
        BColour,
        FColour,
        Vector2,
        Vector3,
        Matrix,
        String,
        List,
        ModelSegment = 20,
        Frame = 21
    } 
}
