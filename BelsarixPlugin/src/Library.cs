/*
 * Owns a procedure directory and a synthesis scheduler as child bonds, routes remote commands, and
 * runs a save across many procedures. Streaming reads the directory path and whether an inspector
 * child already exists. OnAdded then either creates a new OperatorInspection or waits for the
 * streamed one to arrive through OnAddedChild, and DirectoryReady fires on both paths. During a
 * save, each procedure moves from m_SavingProcedures to m_SavedProcedures as its intermediate save
 * completes; once none are pending, all are committed or all are abandoned. Procedure IDs come
 * from one static generator shared by every Library.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Belsarix.Net;
using Vice.Core;

namespace Belsarix.Plugin
{
  internal class MBeginEditTransaction : BondMessage { public MBeginEditTransaction() : base() { } }
  internal class MEndEditTransaction : BondMessage { public MEndEditTransaction() : base() { } }
  internal class MSaveProcedure : MRemoteCommand { public MSaveProcedure() : base() { } }


  public class Library : Bond, IRemoteCommandTarget
  {
    public delegate void DirectoryReadyHandler();
    public event DirectoryReadyHandler DirectoryReady;
    public OperatorInspection Directory { get; private set; }
    public SynthesisScheduler Scheduler { get; private set; }

    /// <summary>
    /// Holds the streamed path until OnAdded applies it through SetProceduresDirectory.
    /// </summary>
    private string m_ProceduresDirectory;
    public string ProceduresDirectory { get; private set; }

    private static IDGenerator s_IDGenerator = new IDGenerator();

    /// <summary>
    /// Streamed flag: true means the directory arrives as a child bond instead of being created
    /// here.
    /// </summary>
    private bool m_IsOperatorInspectorPresent;

    /// <summary>
    /// Procedures still awaiting their intermediate save; a non-empty list is what makes IsSaving
    /// true.
    /// </summary>
    private List<ProcedureProbe> m_SavingProcedures = new List<ProcedureProbe>();
    private List<ProcedureProbe> m_SavedProcedures = new List<ProcedureProbe>();

    private bool m_IsEditInProgress;
    public bool IsEditInProgress {
      get { return m_IsEditInProgress; }
      set {
        if (value != m_IsEditInProgress)
        {
          m_IsEditInProgress = value;
          NPC("IsEditInProgress");
        }
      }
    }

    public int UnsavedProcedureCount { get { return Directory.Procedures.Count(p => p.DirtyFlag.IsDirty); } }

    public bool IsSaving { get { return m_SavingProcedures.Count > 0; } }
    public float SaveProgress
    {
      get
      {
        if (IsSaving)
        {
          int total = m_SavingProcedures.Count + m_SavedProcedures.Count;
          // Fraction done: 1 saved and 3 pending gives 1/4 = 0.25, so SaveProgressPercent is 25.
          // The divisor cannot be zero here, because IsSaving requires at least one pending entry.
          return ((float)m_SavedProcedures.Count) / ((float)total);
        }
        else
          return 0.0f;
      }
    }
    public int SaveProgressPercent { get { return (int)(100.0f * SaveProgress); } }

    public Library()
      : base()
    {
    }

    public override bool Stream(BinaryReader reader)
    {
      base.Stream(reader);

      m_ProceduresDirectory = reader.ReadString();
      m_IsOperatorInspectorPresent = reader.ReadBoolean();

      return true;
    }

    /// <summary>
    /// Set the directory containing procedures to inspect, or
    /// null to disable the operator inspector
    /// </summary>
    /// <param name="procedures_directory"></param>
    public void SetProceduresDirectory(string procedures_directory)
    {
      ProceduresDirectory = procedures_directory;
      NPC("ProceduresDirectory");

      // Without a streamed inspector, one is built here. OnAddedChild ignores it because the flag
      // is false, so Directory and DirectoryReady are handled on this path instead.
      if (!m_IsOperatorInspectorPresent)
      {
        Directory = new OperatorInspection(ProceduresDirectory);
        AddBond(Directory);
        NPC("Directory");
        if (DirectoryReady != null)
          DirectoryReady();
      }
    }

    protected override void OnAdded()
    {
      base.OnAdded();
      SetProceduresDirectory(m_ProceduresDirectory);
    }

    protected override void OnAddedChild(Bond child, int index)
    {
      base.OnAddedChild(child, index);
      if (child is SynthesisScheduler)
      {
        Scheduler = (SynthesisScheduler)child;
        NPC("Scheduler");
      }
      // Adopts the inspector only when it was streamed as present, so an inspector created by
      // SetProceduresDirectory is not assigned twice.
      if ((child is OperatorInspection) && m_IsOperatorInspectorPresent)
      {
        Directory = (OperatorInspection)child;
        NPC("Directory");
        if (DirectoryReady != null)
          DirectoryReady();
      }
    }
    protected override void OnRemovingChild(Bond child, int index)
    {
      base.OnRemovingChild(child, index);
      if (child is SynthesisScheduler)
      {
        Scheduler = null;
        NPC("Scheduler");
      }
      if (child is OperatorInspection)
      {
        Directory = null;
        NPC("Directory");
      }
    }

    public void BeginEditTransaction()
    {
      Send(new MBeginEditTransaction());
    }
    public void EndEditTransaction()
    {
      Send(new MEndEditTransaction());
    }

    private bool HandleBeginEditTransaction(MBeginEditTransaction begin_edit)
    {
      IsEditInProgress = true;
      return false;
    }
    private bool HandleEndEditTransaction(MEndEditTransaction end_edit)
    {
      IsEditInProgress = false;
      return false;
    }

    /// <summary>
    /// All remote commands should be sent via this function. It directs the command to this library,
    /// which then forwards it on to its recipient. This allows notification stuff to get turned
    /// around quickly, rather than having to wait for a round trip from the game.
    /// </summary>
    /// <param name="command_message"></param>
    /// <returns></returns>
    public bool SendCommand(MRemoteCommand command_message)
    {
      command_message.SetRecipient(ID);
      return ForwardCommand(command_message);
    }
    public bool ForwardCommand(MRemoteCommand command_message)
    {
      // A zero RecipientID counts as unset, and the command is rejected with an exception before
      // anything is sent.
      if (command_message.RecipientID == 0)
        throw new InvalidOperationException("Remote command '" + command_message.ToString() + "' has no recipient set.");
      Send(command_message);
      return true;
    }

    public void Save()
    {
      if (IsSaving)
        return; // Already in progress - ignore request

      var needs_save = Directory.GetProceduresToSave();
      if (needs_save.Count() > 0)
      {
        // The save requests are bracketed by begin and end edit-transaction messages, whose
        // handlers toggle IsEditInProgress.
        BeginEditTransaction();

        foreach (var proc in needs_save)
        {
          // A refused request is abandoned and never enters the pending list. If every request is
          // refused, IsSaving stays false and no commit runs.
          proc.IntermediateSaveCompleted += ProcedureIntermediateSaveCompleted;
          if (proc.RequestSave())
            m_SavingProcedures.Add(proc);
          else
            proc.AbandonSave();
        }

        EndEditTransaction();
      
        NPC("IsSaving");
        NPC("SaveProgress");
        NPC("SaveProgressPercent");
      }
    }

    public bool SaveBlocking()
    {
      Save();

      // Wait until complete
      while (IsSaving)
      {
        // Pumps the root connection until every pending procedure reports in. A lost connection
        // returns false and leaves the save lists as they are.
        if (!ProcessConnection())
          return false;
      }

      return true;
    }

    private bool ProcessConnection()
    {
      Root.Process();
      return Root.IsConnected;
    }

    void ProcedureIntermediateSaveCompleted(ProcedureProbe saved_proc)
    {
      // Moves the procedure from pending to saved and unsubscribes it, so each procedure is
      // counted once; the last one to arrive triggers the commit.
      m_SavingProcedures.Remove(saved_proc);
      m_SavedProcedures.Add(saved_proc);
      NPC("SaveProgress");
      NPC("SaveProgressPercent");

      saved_proc.IntermediateSaveCompleted -= ProcedureIntermediateSaveCompleted;

      if (m_SavingProcedures.Count == 0)
        CommitPendingSaves();
    }

    void CommitPendingSaves()
    {
      // If any failed to open a file stream, bail out
      bool failed = false;
      // Phase one: any failed intermediate save marks the whole batch as failed.
      foreach (var probe in m_SavedProcedures) {
        if (probe.HasSaveFailed) {
          failed = true;
          break;
        }
      }

      // Phase two runs PreCommitSave over each saved procedure and stops at the first false.
      foreach (var probe in m_SavedProcedures)
      {
        if (!probe.PreCommitSave())
        {
          failed = true;
          break;
        }
      }

      // If that passed, also bail at any failure
      bool committed_cleanly = true;
      // Phase three commits only when the earlier phases passed, and stops at the first commit
      // that fails.
      if (!failed)
      {
        foreach (var probe in m_SavedProcedures)
        {
          if (!probe.CommitSave())
          {
            committed_cleanly = false;
            break;
          }
        }
      }

      // If there was any sort of failure, abandon all the changes to prevent
      // a partial save getting through ...
      if (failed || !committed_cleanly)
        foreach (var probe in m_SavedProcedures)
          probe.AbandonSave();

      // Both lists are emptied on success and on failure alike, so IsSaving turns false and a new
      // Save can start.
      m_SavedProcedures.Clear();
      m_SavingProcedures.Clear();

      NPC("IsSaving");
    }

    public static int GenerateProcedureID()
    {
      return s_IDGenerator.GenerateID();
    }

    /// <summary>
    /// Produces IDs from a per-session seed mixed from the user name, the machine name and the
    /// current ticks.
    /// </summary>
    private class IDGenerator
    {
      private int m_SessionHash;
      private int m_IDCounter;

      public IDGenerator()
      {
        int hash = 0;
        foreach (char c in Environment.UserName)
          {  hash *= 1231; hash += c; }
        foreach (char c in Environment.MachineName)
          { hash *= 1231; hash += c; }
        hash += (int)DateTime.Now.Ticks;
        m_SessionHash = hash;
        m_IDCounter = 0;
      }

      public int GenerateID()
      {
        // XORs the seed with the current tick count and a post-incremented counter, so two calls
        // in the same tick still differ in the counter term.
        return m_SessionHash ^ Environment.TickCount ^ m_IDCounter++;
      }
    }
  }
}
