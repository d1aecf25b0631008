/*
 * Enumerates three camera modes: Normal, Diags and Mixed.
 */
using Sharp3D.Math.Core;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;

namespace FenroLix
{
    internal enum ECameraMode
    {
        Normal,
        Diags,
        Mixed,
    }
}
