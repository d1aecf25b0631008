/*
 * Records what feeds one input: an operator's output, a procedure input or a constant, packed into
 * two integers where zero means unset.
 */
namespace Belsarix.Plugin
{
  public class OperatorConnection
  {
    public int Input { get; private set; }

    int m_OperatorOrConstant = 0;
    int m_OutputOrProcedureInput = 0;

    /// <summary>
    /// The kind of connection depends only on which fields are non-zero. Both set means an operator
    /// link, only the first means a constant, only the second means a procedure input, and neither
    /// means invalid. For example, after SetConstantConnection(7), Constant is 7 while Operator and
    /// Output read 0.
    /// </summary>
    public int Operator { get { return IsOperatorConnection ? m_OperatorOrConstant : 0; } }
    public int Output { get { return IsOperatorConnection ? m_OutputOrProcedureInput : 0; } }
    public int ProcedureInput { get { return IsProcedureInputconnection ? m_OutputOrProcedureInput : 0; } }
    public int Constant { get { return IsConstantConnection ? m_OperatorOrConstant : 0; } }
    public bool IsValid { get { return m_OperatorOrConstant != 0 || m_OutputOrProcedureInput != 0; } }
    public bool IsOperatorConnection { get { return m_OperatorOrConstant != 0 && m_OutputOrProcedureInput != 0; } }
    public bool IsConstantConnection { get { return m_OperatorOrConstant != 0 && m_OutputOrProcedureInput == 0; } }
    public bool IsProcedureInputconnection { get { return m_OperatorOrConstant == 0 && m_OutputOrProcedureInput != 0; } }

    public OperatorConnection(int input_id)
    {
      this.Input = input_id;
    }

    public void SetOperatorConnection(int operator_id, int output_id)
    {
      // A zero argument changes the kind: SetOperatorConnection(5, 0) reads back as constant 5.
      m_OperatorOrConstant = operator_id;
      m_OutputOrProcedureInput = output_id;
    }

    public void SetProcedureInputConnection(int proc_input_id)
    {
      m_OperatorOrConstant = 0;
      m_OutputOrProcedureInput = proc_input_id;
    }

    public void SetConstantConnection(int constant_id)
    {
      m_OperatorOrConstant = constant_id;
      m_OutputOrProcedureInput = 0;
    }
  }
}
