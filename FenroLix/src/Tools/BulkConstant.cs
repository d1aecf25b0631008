/*
 * Plain record pairing a constant probe with its index, value and instance ID.
 */
using System;
using Vice.Core;

namespace FenroLix.Tools
{
  class BulkConstant
  {
    public int Index;
    public DataValue Value;
    public Belsarix.Plugin.ProcedureConstantProbe Source;
    public int InstanceID;
  }
}
