/*
 * Declares an empty Layer subtype that adds no members of its own.
 */
using Vice.Core;

namespace Belsarix.Plugin
{
    #region Classes

    #region TestCubeLayer class

    public class TestCubeLayer : Layer
    {
    }

    #endregion

    #endregion
}
