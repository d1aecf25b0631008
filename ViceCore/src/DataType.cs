/*
 * Enumerates frame origins and the kinds of data value, with alias names sharing the values of the
 * main names.
 */
using System;
using System.Windows;

namespace Vice.Core
{
    public enum FrameOrigin
    {
        Face,
        Corner,
        Centre,
        Local
    }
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
        UInt32,
        Pair,
        Quaternion,
        Constant,
        ConstantArray,
        OperatorData,
        /// <summary>
        /// Numbering jumps from 16 to 20, leaving 17 to 19 unused; MAX follows as 22.
        /// </summary>
        ModelSegment = 20,
        Frame = 21,
        MAX,

        // Other names of the kinds above.
        Boolean = Bool,
        Colour = FColour,
        HDRColour = FColour,
        Content = ModelSegment,
        Unknown = None,
        TypeUnknown = None,
        Invalid = None
    } 
}
