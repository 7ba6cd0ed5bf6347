/*
 * A Socket that appends every byte handed to its Send overloads to enviado, so that WriteDebug can
 * dump the outgoing stream to a file. The overloads hide the base methods rather than override
 * them. Only calls made through a DebugSocket reference are recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace GarsaTix.BridaVik
{
    public class DebugSocket : Socket
    {
        public DebugSocket(AddressFamily Family,SocketType Type,ProtocolType Protocol):base(Family,Type,Protocol){}

        public List<byte> enviado = new List<byte>();

        public new int Send(byte[] Data)
        {
            // Bytes are logged before sending, so the log holds what was requested even if fewer
            // bytes went out or the send threw.
            this.enviado.AddRange(Data);
            return base.Send(Data);
        }

        public new int Send(byte[] Data, SocketFlags Flags)
        {
            this.enviado.AddRange(Data);
            return base.Send(Data, Flags);
        }

        public new int Send(byte[] Data, int Length, SocketFlags Flags)
        {
            // Only the first Length bytes are logged. For example, with a 10-byte Data and a
            // Length of 4, the log grows by 4 bytes.
            byte[] chunk = new byte[Length];
            Buffer.BlockCopy(Data, 0, chunk, 0, Length);
            this.enviado.AddRange(chunk);
            return base.Send(Data, Length, Flags);
        }

        public new int Send(byte[] Data, int Offset, int Length, SocketFlags Flags)
        {
            byte[] chunk = new byte[Length];
            Buffer.BlockCopy(Data, Offset, chunk, 0, Length);
            this.enviado.AddRange(chunk);
            return base.Send(Data, Offset, Length, Flags);
        }

        /// <summary>
        /// The file is overwritten, and enviado is not cleared, so repeated calls write all bytes
        /// sent so far.
        /// </summary>
        public void WriteDebug(string FileName)
        {
            System.IO.File.WriteAllBytes(FileName, this.enviado.ToArray());
        }
    }
}
