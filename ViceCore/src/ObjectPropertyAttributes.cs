/*
 * Holds the Visible attribute, whose public IsVisibile field defaults to true, and TypeIDs, which
 * gives each of thirteen data kinds an integer identifier and a one-character code, paired by
 * name.
 */
using System;

namespace Vice.Core
{
    public static class ObjectPropertyAttributes
    {
        public class Visible : Attribute
        {
            public bool IsVisibile;
            /// <summary>
            /// Applied without an argument, the attribute sets IsVisibile to true; passing false
            /// sets it to false.
            /// </summary>
            public Visible(bool is_visible = true)
            {
                IsVisibile = is_visible;
            }
        }
    }
}

/// <summary>
/// Summary description for TypeIDs.
/// </summary>
static class TypeIDs
{
    /// <summary>
    /// TypeIDs sits outside any namespace and has no access modifier, so it is internal to this
    /// assembly and lives in the global namespace.
    /// </summary>
    public const int iInteger = 842221856;
    public const int iFloat = 842221088;
    public const int iBool = 1819242306;
    public const int iBColour = 1919697730;
    public const int iFColour = 1919697734;
    public const int iVector2 = 845374806;
    public const int iVector3 = 862152022;
    public const int iMatrix4 = 875853901;
    public const int iString = 1920226080;
    public const int iList = 1953720652;
    public const int iModelSegment = 1836016967;
    public const int iFrame = 1835102790;
    public const int iUInt32 = 842233120;

    public const char cInteger = 'i';
    public const char cFloat = 'f';
    public const char cBool = 'b';
    public const char cBColour = 'c';
    public const char cFColour = 'C';
    public const char cVector2 = '2';
    public const char cVector3 = '3';
    public const char cMatrix4 = 'M';
    public const char cString = '$';
    public const char cList = '[';
    public const char cModelSegment = '#';
    public const char cFrame = 'F';
    public const char cUInt32 = 'u';
}
