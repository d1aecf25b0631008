using System;
using System.Windows;
using Vice.Core;
using Vice.Core.Common;

namespace Belsarix.Plugin
{
    // Definition of operator visual appearance
    public enum OperatorProbeAppearance
    {
        /// <summary>
        /// Only Hidden is described as changing whether the probe appears in the palette.
        /// </summary>
        Normal,       // This operator probe should have no obvious visual indication
        Experimental, // This operator probe is experimental -- just a warning
        Hidden,       // The operator probe should not be shown in the pallete
        Obsolete      // The operator probe is obsolete
    }
}
