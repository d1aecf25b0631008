/*
 * Marks tools a toolbox creates and activates by itself.
 */
using System.Windows;
using Vice.Core.Common;

namespace Vice.Core.Tools
{
    public abstract class Augmenter : Tool
    {
    }
}
