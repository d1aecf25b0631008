/*
 * Abstract tool subtype without members, which toolboxes list but never auto-activate.
 */
using System.Windows;
using Vice.Core.Common;

namespace Vice.Core.Tools
{
    public abstract class Interactor : Tool
    {
    }
}
