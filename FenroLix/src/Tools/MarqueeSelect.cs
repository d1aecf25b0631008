/*
 * Rubber-band selection of operators in a procedure view. BeginDrag records the start point in
 * world coordinates and clears highlights. Drag recomputes a normalised marquee rectangle and
 * updates highlighting by difference with the previous set. EndDrag turns the highlighted set into
 * the selection. m_IsActive ties the three together so that left drags that did not begin here are
 * ignored, and holding Ctrl when the drag ends adds to the selection instead of replacing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Vice.Core;
using Vice.Core.Tools;
using Belsarix.Plugin;
using Maths = Vice.Core.Maths;

namespace FenroLix.Tools
{
  [Tool.Context(Toolbox.ToolboxType.Selection)]
  [Tool.Context(typeof(ProcedureEditor))]
  [Tool.Target(typeof(ProcedureProbe))]
  class MarqueeSelect : Vice.Core.Tools.ContextMenu
  {
    /// <summary>
    /// Each drag step calls this again rather than keeping the procedure; NotePositionEdit
    /// overrides it to take the procedure from the editor context.
    /// </summary>
    protected virtual ProcedureProbe GetProcedure()
    {
      return GetTargets<ProcedureProbe>().FirstOrDefault();
    }


    /// <summary>
    /// Drag start in world coordinates; it stays the fixed corner of the marquee while the pointer
    /// moves.
    /// </summary>
    private Point m_Start;
    private bool m_IsActive;
    /// <summary>
    /// Operators highlighted by the current marquee, compared against the new set on each Drag.
    /// </summary>
    private List<ProcedureElementProbe> m_Hilighted = new List<ProcedureElementProbe>();

    /// <summary>
    /// Over an element the right release is left to Select, which selects the element before the
    /// menu opens; over empty space this tool opens it.
    /// </summary>
    public override bool MouseUp(MouseButton button, Point pos)
    {
      if (button == MouseButton.Right && FindTools<Select>().Any())
        return false;
      return base.MouseUp(button, pos);
    }

    public override bool BeginDrag(MouseButton button, Point pos)
    {
      if (button == MouseButton.Left)
      {
        ProcedureProbe procedure = GetProcedure();
        Maths.Vector2 posVec = procedure.ViewToWorld(new Maths.Vector2((float)pos.X, (float)pos.Y));
        m_Start = new Point(posVec.X, posVec.Y);
        m_IsActive = true;
        procedure.MarqueeTopLeft = new System.Drawing.PointF((float)m_Start.X, (float)m_Start.Y);

        // Clears the highlight on every operator, not only on those from an earlier marquee.
        foreach (ProcedureElementProbe op in procedure.Operators)
        {
          op.IsHighlighted = false;
        }
        m_Hilighted = new List<ProcedureElementProbe>();
        return true;
      }
      return false;
    }
    public override bool Drag(MouseButton button, Point pos, Vector delta)
    {
      if (button == MouseButton.Left && m_IsActive)
      {
        ProcedureProbe procedure = GetProcedure();
        Maths.Vector2 posVec = procedure.ViewToWorld(new Maths.Vector2((float)pos.X, (float)pos.Y));
        Vector clipDelta = new Vector(posVec.X - m_Start.X, posVec.Y - m_Start.Y);
        // Normalises the rectangle: for a start of (100,100) and a pointer at (60,130), the delta
        // is (-40,30), so the top-left becomes (60,100) and the size (40,30).
        Vector clipStart = new Vector(
            m_Start.X + (clipDelta.X > 0 ? 0 : clipDelta.X),
            m_Start.Y + (clipDelta.Y > 0 ? 0 : clipDelta.Y));
        clipDelta = new Vector(Math.Abs(clipDelta.X), Math.Abs(clipDelta.Y));
        procedure.MarqueeTopLeft = new System.Drawing.PointF((float)clipStart.X, (float)clipStart.Y);
        procedure.MarqueeSize = new System.Drawing.SizeF((float)clipDelta.X, (float)clipDelta.Y);
        procedure.IsMarqueeSelect = true;

        List<ProcedureElementProbe> orig = m_Hilighted;
        // Only ProcedureOperatorProbe elements inside the marquee are highlighted and later
        // selected.
        List<ProcedureElementProbe> now = procedure.EnumerateMarquee().OfType<ProcedureOperatorProbe>().Cast<ProcedureElementProbe>().ToList();
        // Only changed items are touched: those leaving the marquee lose their highlight, and
        // those entering gain it.
        foreach (ProcedureElementProbe op in orig.Except(now))
        {
          op.IsHighlighted = false;
        }
        foreach (ProcedureElementProbe op in now.Except(orig))
        {
          op.IsHighlighted = true;
        }
        m_Hilighted = now;
        return true;
      }
      return false;
    }
    public override bool EndDrag(MouseButton button, Point pos)
    {
      if (button == MouseButton.Left && m_IsActive)
      {
        ProcedureProbe procedure = GetProcedure();
        // Select reads IsControl at this moment, so Ctrl at release decides between adding and
        // replacing.
        Select(m_Hilighted);
        procedure.IsMarqueeSelect = false;
        foreach (ProcedureElementProbe op in m_Hilighted)
        {
          op.IsHighlighted = false;
        }
        m_Hilighted.Clear();
        m_IsActive = false;
        return true;
      }
      return false;
    }


    private void Select(IEnumerable<ProcedureElementProbe> elements)
    {
      ProcedureProbe procedure = GetProcedure();
      if (!IsControl)
      {
        foreach (var op in procedure.Selection.GetObjects<ProcedureElementProbe>())
        {
          op.IsSelected = false;
        }
        // Element flags are cleared before the collection is emptied, so no element stays marked
        // selected outside it.
        procedure.Selection.Clear();
      }
      foreach (var op in elements)
      {
        // Already-selected elements are skipped, which keeps a Ctrl drag from adding duplicates.
        if (!procedure.Selection.ContainsObject(op))
        {
          procedure.Selection.AddObject(op);
          op.IsSelected = true;
        }
      }
    }
  }
}
