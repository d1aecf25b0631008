/*
 * Plain record pairing an operator probe with its index, type, location, comment and instance ID.
 */
using System;
using System.Drawing;

namespace FenroLix.Tools
{
  class BulkOperator
  {
    public int Index;
    public int Type;
    public PointF Location;
    public string Comment;
    public Belsarix.Plugin.ProcedureOperatorProbe Source;
    public int InstanceID;
  }
}
