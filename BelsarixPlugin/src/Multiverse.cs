/*
 * Keeps a list of Universe children and raises events as they come and go. UniverseAdded fires
 * after a universe is listed, and UniverseRemoving fires before it is dropped.
 */
using System.Collections.Generic;

using Belsarix.Net;
using Vice.Core;

namespace Belsarix.Plugin
{
  public class Multiverse : Bond
  {
    public delegate void UniverseChangeHandler(Universe u);
    public event UniverseChangeHandler UniverseAdded;
    public event UniverseChangeHandler UniverseRemoving;
    List<Universe> m_Universes = new List<Universe>();

    protected override void OnAddedChild(Bond child, int index)
    {
      // Every child is cast to Universe, so any other child type throws InvalidCastException.
      var u = (Universe)child;
      m_Universes.Add(u);
      if (UniverseAdded != null)
        UniverseAdded(u);
    }

    protected override void OnRemovingChild(Bond child, int index)
    {
      var u = (Universe)child;
      if (UniverseRemoving != null)
        UniverseRemoving(u);
      m_Universes.Remove(u);
    }
  }
}
