/*
 * Root bond for one end of a TCP link. Start resolves the address, connects and arms an
 * asynchronous read whose callback copies each chunk into a locked queue; Process then drains that
 * queue on the calling thread, runs the base processing, queues heartbeats and writes pending
 * outgoing messages. Incoming bytes pass through a header, type name and body state machine that
 * may span any number of reads, and each complete message is built by reflection from a static
 * registry of parameterless constructors filled by RegisterAssembly. Bond IDs encode their creator
 * in the low bit: odd for the client, even for the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

using Vice.Core.Common;

namespace Vice.Core
{
    public class MachineBond 
        : BondBoundary
    {
        #region Fields

        private BondRole m_Role;
        private string m_Address;
        private int m_Port;

        /// <summary>
        /// Null until Start connects, and again after Stop or a failed connect.
        /// </summary>
        private TcpClient m_TCP;

        // How big our read buffer should be
        private const int BUFFER_SIZE = 1024;
        /// <summary>
        /// Single read buffer shared by every BeginRead; the callback copies out what was read
        /// before arming the next read, so queued bytes are never overwritten.
        /// </summary>
        private byte[] m_Buffer;
        /// <summary>
        /// Filled by the read callback and drained by ProcessIncomingData, both under a lock on
        /// this queue.
        /// </summary>
        private Queue<byte[]> m_Buffers = new Queue<byte[]>();

        /// <summary>
        /// Set to 1 when Connect throws and cleared by each Start.
        /// </summary>
        private int m_Error;

        /// <summary>
        /// Starts at construction time, so the heartbeat start delay is measured from then rather
        /// than from Start; each sent heartbeat resets it.
        /// </summary>
        private DateTime m_LastHeartbeat = DateTime.UtcNow;
        /// <summary>
        /// Seconds that must pass between heartbeats.
        /// </summary>
        private const float c_HeartbeatPeriod = 0.5f;

        int m_HeartbeatCounter;
        bool m_Heartbeating;
        /// <summary>
        /// Seconds that must pass since m_LastHeartbeat, while connected, before heartbeating
        /// starts.
        /// </summary>
        const float c_HeartStartDelay = 1.0f;

        #endregion


        #region Message transfer

        /// <summary>
        /// Receive state, kept across buffers so a message can span reads; ResetTransfer restores
        /// it to waiting for a header.
        /// </summary>
        MessageHeader m_MessageHeader;
        StringBuilder m_MessageTypeName = new StringBuilder();
        BondMessage m_CurrentMessage;

        int m_HeaderByteCount;              // Byte count in header
        int m_RemainingHeaderByteCount;     // Remaining bytes for header
        int m_TypeNameByteCount;            // Count of bytes in name
        int m_RemainingTypeNameByteCount;   // Number of remaining bytes for type name
        int m_RemainingMessageByteCount;    // Number of remaining bytes for message content
        bool m_IsBodylessMessage;           // No buffer holder for this message

        /// <summary>
        /// Any failed write makes IsConnected false until Start clears the count.
        /// </summary>
        int m_ConnectionWriteErrorCount;

        #endregion

        public StatCollection Stats { get; private set; }

        #region Properties

        public bool IsServer
        {
            get { return m_Role == BondRole.Server; }            
        }

        public bool IsClient
        {
            get { return m_Role == BondRole.Client; }
        }

        public bool IsConnected
        {
            get { return m_TCP != null && m_TCP.Connected && m_ConnectionWriteErrorCount == 0; }
        }
        #endregion

        #region Setup

        /// <summary>
        /// The machine takes the root ID 1 and registers itself as its own ward and boundary; IDs
        /// handed out later start from the generator reset here.
        /// </summary>
        public MachineBond()
        {
            InitIDGenerator();
            Bond.SetID(this, ms_RootID);
            AddWard((Bond)this);
            AddBoundary(this);
            m_MachineBootMarshal = new ObjectMarshal(GetType(), this);
            Stats = new StatCollection();
        }

        /// <summary>
        /// Releases only the boot marshal, after which CreateMarshal returns null; the TCP
        /// connection is not closed here.
        /// </summary>
        public override void Dispose()
        {
            m_MachineBootMarshal.Dispose();
            m_MachineBootMarshal = null;
        }
        #endregion

        #region Bond Management

        /// <summary>
        /// Keyed by Type.Name without namespace, so a later type with the same short name replaces
        /// an earlier one.
        /// </summary>
        static Dictionary<string, ConstructorInfo> m_MessageCreators;
        static Dictionary<string, ConstructorInfo> m_BondCreators;
        /// <summary>
        /// Caps how many type-name characters ProcessBuffer keeps.
        /// </summary>
        static int ms_LongestMessageName;   // Length of the longest registered message type name

		/// <summary>
		/// Registers this assembly's types once; types in other assemblies need their own
		/// RegisterAssembly call.
		/// </summary>
		static MachineBond()
		{
			m_MessageCreators = new Dictionary<string, ConstructorInfo>();
			m_BondCreators = new Dictionary<string, ConstructorInfo>();
			RegisterAssembly(typeof(MachineBond));
		}

		/// <summary>
		/// Records the parameterless constructor of each concrete class deriving from BondMessage
		/// or Bond; a type deriving from both is recorded only as a message. If some types fail to
		/// load, the ones that loaded are still registered and the null slots are skipped. A type
		/// with no parameterless constructor is stored with a null constructor.
		/// </summary>
		public static void RegisterAssembly(Type type_of_object_from_assembly)
		{
			Type[] assembly_types;
			try
			{
				assembly_types = type_of_object_from_assembly.Assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				// Where WPF is missing (Mono) its controls cannot load; bonds and messages still can.
				assembly_types = e.Types;
			}
			foreach (var t in assembly_types)
			{
				try
				{
					if (t != null && t.IsClass && !t.IsAbstract)
					{
						if (typeof(BondMessage).IsAssignableFrom(t))
						{
							var cons = t.GetConstructor(Type.EmptyTypes);
							m_MessageCreators[t.Name] = cons;
							ms_LongestMessageName = Math.Max(ms_LongestMessageName, t.Name.Length);
						}
						else if (typeof(Bond).IsAssignableFrom(t))
						{
							var cons = t.GetConstructor(Type.EmptyTypes);
							m_BondCreators[t.Name] = cons;
						}
					}
				}
				catch (TypeLoadException)
				{
				}
			}
		}


        private void InitIDGenerator()
        {
            m_NextInternalIDBase = ms_RootID;
            m_NextExternalIDBase = ms_RootID;
        }

        /// <summary>
        /// Client IDs are odd and server IDs even: with the base at 1, a client gets 3, then 5, and
        /// a server 2, then 4.
        /// </summary>
        private Int32 CreateInternalID()
        {
            return m_NextInternalIDBase++ * 2 + (IsClient ? 1 : 0);
        }

        /// <summary>
        /// Same sequence negated from its own counter, e.g. -3 for the first client ID and -2 for
        /// the first server one.
        /// </summary>
        public Int32 CreateExternalID()
        {
            return -(m_NextExternalIDBase++ * 2 + (IsClient ? 1 : 0));
        }

		const int ms_InvalidID = 0;
		const int ms_RootID = 1;

        #endregion

        #region Start / Stop

        /// <summary>
        /// Both roles connect outward with TcpClient; the role only changes ID parity and is stored
        /// before connecting. A name with exactly three dots is used as an IPv4 address as written;
        /// any other name goes through DNS and the first IPv4 result is used. Returns false on DNS
        /// failure, no IPv4 address or a failed connection, leaving m_TCP null in the last case.
        /// </summary>
        public bool Start(BondRole role, string machine, int port)
        {
            m_Error = 0;
            m_ConnectionWriteErrorCount = 0;
            string addr = "";

            // Getting a usable IP address.
            // Check for dot pattern
            if (machine.Count(c => c == '.') == 3)
            {
                addr = machine;
            }
            else
            {
                IPAddress[] adr;
                try
                {
                    adr = Dns.GetHostEntry(machine).AddressList;
                }
                catch (SocketException)
                {
                    return false;
                }
                if (adr.Length > 0)
                {
                    var af = adr.Where(a => a.AddressFamily == AddressFamily.InterNetwork).FirstOrDefault();
                    if (af == null)
                    {
                        return false;
                    }
                    addr = af.ToString();
                }
                else
                {
                    return false;
                }
            }

            m_Role = role;
            m_Address = addr;
            m_Port = port;
            m_TCP = new TcpClient();
            try
            {
                m_TCP.Connect(addr, port);
            }
            catch (System.Exception)
            {
                m_Error = 1;
            }
            // On success the receive state is reset before the first read is armed, then
            // NotifyAdded announces the connection.
            if (m_TCP.Connected)
            {
                ResetTransfer();

                m_Buffer = new byte[BUFFER_SIZE];
                m_TCP.GetStream().BeginRead(m_Buffer, 0, BUFFER_SIZE, BufferFull, this);

                NotifyAdded(false);
                return true;
            }
            else
            {
                m_TCP.Close();
                m_TCP = null;
            }
            return false;
        }

        /// <summary>
        /// A zero-byte read means the peer closed, and the callback returns without arming another
        /// read; any exception is swallowed and also ends the read loop.
        /// </summary>
        private void BufferFull(IAsyncResult result)
        {
            try
            {
                if (m_TCP != null && m_TCP.Connected)
                {
                    if (m_TCP.GetStream() != null && m_TCP.GetStream().CanRead)
                    {
                        int read = m_TCP.GetStream().EndRead(result);
                        if (read == 0)
                        {
                            return;
                        }
                        var buffer = new byte[read];
                        Array.Copy(m_Buffer, buffer, read);

                        lock (m_Buffers)
                        {
                            m_Buffers.Enqueue(buffer);
                        }

                        if (m_TCP.Connected)
                        {
                            m_TCP.GetStream().BeginRead(m_Buffer, 0, BUFFER_SIZE, BufferFull, this);
                        }
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Returns false and does nothing unless connected; NotifyRemoving runs before the socket
        /// closes.
        /// </summary>
        public bool Stop()
        {
            if (m_TCP != null && m_TCP.Connected)
            {
                NotifyRemoving(false);
                m_TCP.Close();
                m_TCP = null;
                return true;
            }
            return false;
        }

        public void AddBoundary(BondBoundary boundary)
        {
            m_Boundaries.Add(boundary);
        }

        public void RemoveBoundary(BondBoundary boundary)
        {
            m_Boundaries.Remove(boundary);
        }

        public int LastError
        {
            get { return m_Error; }
        }

        #endregion

        #region Message Processing

        List<BondBoundary> m_Boundaries = new List<BondBoundary>();

        /// <summary>
        /// Incoming data is parsed first so messages received since the last call are queued before
        /// base.Process runs, and a heartbeat queued here is written by ProcessOutgoingData in the
        /// same call.
        /// </summary>
        public virtual void Process()
        {
            ProcessIncomingData();
            base.Process();
            Heartbeat();
            ProcessOutgoingData();
        }

        private void ProcessIncomingData()
        {
            // The count is peeked without the lock; the queue is copied and cleared under the lock
            // and parsed outside it, so the read callback waits only for the copy.
            if (m_Buffers.Count > 0)
            {
                List<byte[]> process = new List<byte[]>();
                lock (m_Buffers)
                {
                    process.AddRange(m_Buffers);
                    m_Buffers.Clear();
                }

                foreach (var data in process)
                {
                    ProcessBuffer(data);
                }
            }
        }

        /// <summary>
        /// After this the parser expects a header of MessageHeader.DataLength bytes.
        /// </summary>
        private void ResetTransfer()
        {
            m_MessageHeader = new MessageHeader();
            m_MessageTypeName.Length = 0;
            m_CurrentMessage = null;

            m_HeaderByteCount = 0;
            m_RemainingHeaderByteCount = MessageHeader.DataLength;
            m_TypeNameByteCount = 0;
            m_RemainingTypeNameByteCount = 0;
            m_RemainingMessageByteCount = 0;
            m_IsBodylessMessage = false;
        }

        // Bytes sent as message
        private void ProcessBuffer(byte[] buffer)
        {
            // Each step consumes as many bytes as the current phase needs: the header, then
            // TypeNameLen + 1 name bytes, then the body, sized as the header's Length minus the
            // header and name already read. For example, with TypeNameLen 9 and Length equal to
            // the header size plus 30, the name phase takes 10 bytes and the body phase 20.
            int remaining = buffer.Length;
            var read_offset = 0;

            // The loop also runs with no bytes left when a bodyless message is pending, so a
            // message ending exactly at the end of a buffer completes now.
            while (remaining > 0 || m_IsBodylessMessage)
            {
                int just_processed = 0;
                if (m_RemainingMessageByteCount > 0 || m_IsBodylessMessage)
                {
                    int message_to_process = m_RemainingMessageByteCount;
                    if (remaining < m_RemainingMessageByteCount)
                    {
                        message_to_process = remaining;
                    }
                    just_processed = message_to_process;
                    if (!m_IsBodylessMessage)
                    {
                        if (m_CurrentMessage != null)
                        {
                            // Each chunk becomes its own block in the message's buffer, so a body
                            // split across reads is stored as several blocks.
                            var block = m_CurrentMessage.ReserveBlock(message_to_process);
                            Buffer.BlockCopy(buffer, read_offset, block, 0, message_to_process);
                            m_RemainingMessageByteCount -= message_to_process;
                        }
                        else
                        {
                            // Body bytes of a message that could not be created are counted off
                            // and dropped.
                            Logging.LogMessage("Bond", "MESSAGE +{0} message bytes: UNUSED", message_to_process);
                            m_RemainingMessageByteCount -= message_to_process;
                        }
                    }

                    if (m_RemainingMessageByteCount == 0)
                    {
                        if (m_CurrentMessage != null)
                        {
                            Logging.LogMessage("Bond", "MESSAGE reception complete: {0}", m_CurrentMessage.ToString());

                            m_CurrentMessage.OnReceived();
                            AddIncomingMessage(m_CurrentMessage);

                        }
                        // ResetTransfer also clears m_IsBodylessMessage, which ends the bodyless
                        // pass of the loop.
                        m_CurrentMessage = null;
                        ResetTransfer();
                    }

                }
                else if (m_RemainingHeaderByteCount > 0)
                {
                    int fetch = m_RemainingHeaderByteCount;
                    if (remaining < m_RemainingHeaderByteCount)
                    {
                        fetch = remaining;
                    }

                    just_processed = fetch;
                    m_MessageHeader.Fill(buffer, read_offset, fetch);
                    m_HeaderByteCount += fetch;
                    m_RemainingHeaderByteCount -= fetch;

                    if (m_RemainingHeaderByteCount == 0)
                    {
                        Logging.LogMessage("Bond", "MESSAGE header received: {0}", m_MessageHeader.ToString());

                        // A negative or oversized name length drops the header, and the following
                        // bytes are parsed as a new header.
                        if (m_MessageHeader.TypeNameLen < 0 || m_MessageHeader.TypeNameLen > int.MaxValue - 21)
                        {
                            Logging.LogMessage("Bond", "MESSAGE header discarded: invalid type-name length {0}", m_MessageHeader.TypeNameLen);
                            ResetTransfer();
                        }
                        else
                        {
                            m_MessageTypeName = new StringBuilder();
                            m_TypeNameByteCount = 0;
                            m_RemainingTypeNameByteCount = m_MessageHeader.TypeNameLen + 1;
                        }
                    }

                }
                else if (m_RemainingTypeNameByteCount > 0)
                {
                    int fetch = m_RemainingTypeNameByteCount;
                    if (remaining < m_RemainingTypeNameByteCount)
                    {
                        fetch = remaining;
                    }
                    just_processed = fetch;

                    // Append message name. A name longer than every registered one matches none,
                    // so at most one character past the longest is kept; the rest is consumed.
                    for (int i = 0; i < fetch; i++)
                    {
                        // Each byte becomes one character, and NUL bytes are dropped.
                        char c = (char)buffer[read_offset + i];
                        if (c != 0 && m_MessageTypeName.Length <= ms_LongestMessageName)
                        {
                            m_MessageTypeName.Append(c);
                        }
                    }
                    m_TypeNameByteCount += fetch;
                    m_RemainingTypeNameByteCount -= fetch;

                    if (m_RemainingTypeNameByteCount == 0)
                    {
                        var name = m_MessageTypeName.ToString();
                        Logging.LogMessage("Bond", "MESSAGE type-name received: {0}", name);
                        ConstructorInfo ctor = null;
                        // Reserved length for type name and header which we already consumed
                        var reserved_len = MessageHeader.DataLength + m_MessageHeader.TypeNameLen + 1;
                        // The message is built only for a registered name, a Length covering at
                        // least the header and name, and a name no longer than TypeNameLen.
                        if (m_MessageCreators.TryGetValue(name, out ctor)
                            && m_MessageHeader.Length >= reserved_len
                            && name.Length <= m_MessageHeader.TypeNameLen)
                        {
                            m_CurrentMessage = (BondMessage)ctor.Invoke(null);
                            m_RemainingMessageByteCount = m_MessageHeader.Length;

                            // Adjust for type name and header which we already consumed
                            m_RemainingMessageByteCount -= reserved_len;

                            // The first block is rebuilt from the parsed header and name with a
                            // terminating NUL; if dropped NULs shortened the name, the bytes after
                            // it stay zero up to reserved_len.
                            var res_block = m_CurrentMessage.ReserveBlock(reserved_len);
                            System.Buffer.BlockCopy(m_MessageHeader.Data, 0, res_block, 0, MessageHeader.DataLength);
                            for (int i = 0; i < name.Length; i++)
                            {
                                res_block[MessageHeader.DataLength + i] = (byte)name[i];
                            }
                            // Assume name always ending in NULL
                            res_block[MessageHeader.DataLength + name.Length] = 0;

                            m_IsBodylessMessage = m_RemainingMessageByteCount == 0;
                        }
                        else
                        {
                            // Unknown or malformed message, skip its body
                            m_RemainingMessageByteCount = Math.Max(0, m_MessageHeader.Length - reserved_len);
                            // A Length smaller than header plus name is treated as having no body
                            // to skip.
                            m_IsBodylessMessage = m_RemainingMessageByteCount == 0;
                        }
                    }

                }

                read_offset += just_processed;
                remaining -= just_processed;
            }

            Logging.LogMessage("Bond", "MESSAGE: Received Data DONE");

        }

        /// <summary>
        /// Writes every block of each queued message in order and disposes the message afterwards;
        /// an exception stops this call's writing and increments the write error count, which makes
        /// IsConnected false.
        /// </summary>
        private void ProcessOutgoingData()
        {
            try
            {
                BondMessage current_message;
                while (m_TCP != null && m_TCP.Connected && (current_message = RemoveNextOutgoingMessage()) != null)
                {
                    var buffer = current_message.Buffer;
                    for (int i = 0; i < buffer.BlockCount; ++i)
                    {
                        int block_size = buffer.GetBlockSize(i);
                        var block = buffer.GetBlock(i);
                        if (m_TCP.Connected)
                        {
                            m_TCP.GetStream().Write(block, 0, block_size);
                        }
                    }
                    current_message.Dispose();
                }
            }
            catch
            {
                m_ConnectionWriteErrorCount++;
            }
        }

        #endregion

        #region Heartbeating

        private void Heartbeat()
        {
            if (IsConnected)
            {
                var curr = DateTime.UtcNow;
                var ts = curr - m_LastHeartbeat;
                var elapsed = (float)ts.TotalSeconds;

                // Example: once heartbeating, a Process call 0.6 s after the last send sends a
                // heartbeat with the current counter and then increments it; actual spacing
                // depends on how often Process is called.
                if (m_Heartbeating)
                {
                    if (elapsed > c_HeartbeatPeriod)
                    {
                        m_LastHeartbeat = curr;
                        Send(new MHeartbeat(m_HeartbeatCounter));
                        m_HeartbeatCounter++;
                    }
                }
                else if (elapsed > c_HeartStartDelay)
                {
                    m_Heartbeating = true;
                }
            }
            else
            {
                // Losing the connection stops heartbeating; it restarts once more than
                // c_HeartStartDelay has passed since m_LastHeartbeat, which may already be true.
                m_Heartbeating = false;
            }
        }

        // False only means heartbeat wasn't responded to, server should shut down
        public bool HandleHeartbeatMessage(MHeartbeat message)
        {
            return false;
        }

        #endregion

        #region ID Conversion

        /// <summary>
        /// On the server the internal ID is negated, so the first client bond gets 3 and the first
        /// server bond -2.
        /// </summary>
        public void AssignID(Bond bond)
        {
            var new_id = CreateInternalID();     // Start at 2 for debugging
            if (m_Role == BondRole.Server)
            {
                new_id = -new_id;
            }
            Bond.SetID(bond, new_id);
        }

        /// <summary>
        /// The root ID 1 counts as local on both sides; otherwise the low bit decides, which also
        /// holds for negative IDs since the low bit of -2 is 0 and of -3 is 1.
        /// </summary>
        public bool IsLocalID(int bond_id)
        {
            if (bond_id == ms_RootID)
            {
                return true;
            }
            return (m_Role == BondRole.Client) == ((bond_id & 0x00000001) != 0);
        }

        #endregion

        public override MachineBond Root
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Returns null for unregistered names, which MAddChildBond reports as a failed read.
        /// </summary>
        internal static Bond CreateBond(string type_name)
        {
            ConstructorInfo ctor = null;
            if (m_BondCreators.TryGetValue(type_name, out ctor))
            {
                return (Bond)ctor.Invoke(null);
            }
            return null;
        }

        private ObjectMarshal m_MachineBootMarshal;
        /// <summary>
        /// Every T gets the same boot marshal.
        /// </summary>
        public override IInterfaceMarshal CreateMarshal<T>()
        {
            return m_MachineBootMarshal;
        }
        private int m_NextInternalIDBase;
        private int m_NextExternalIDBase;

        /// <summary>
        /// Merges the snapshot's stats into Stats and returns false.
        /// </summary>
        public bool HandleStatSnapshot(MStatSnapshot snapshot)
        {
            Stats.Update(snapshot.Stats);
            return false;
        }
    }
}
