using System;
using System.Net.Sockets;
using System.IO;
using System.Xml.Serialization;

namespace NorleRio
{
    /// <summary>
    /// Packet class used to pass tcp data to receive thread
    /// </summary>
    [Serializable()]
    public class TCPPacketBuffer
    {
        /// <summary>
        /// Buffer, Data and SendBuf all use this size, so a sent payload can be at most 1796 bytes
        /// after the 4-byte header.
        /// </summary>
        public const int BUFFER_SIZE = 1800;
        public int Index;

        /// <summary>
        /// Sockets, streams and async args cannot be XML serialized, so they are left out of the
        /// MSMQ message body.
        /// </summary>
        [XmlIgnore]
        public Socket Client;
        public bool Taken;
        public bool Closed;
        public bool Busy;
        public bool TimedOut;
        public bool DupCheckFlag = true;
        public string IPAddress;
        public int DataLength;
        public int DataSize=0;

        public int DevId=0;
        public DateTime lastDate = DateTime.MinValue;
        public byte BlkCnt;
        public byte Vers = 0;

        public bool DataSizeReceived= false;

        [XmlIgnore]
        public FileStream fsObject;
        public byte[] Buffer = new byte[BUFFER_SIZE];
        public byte[] Data = new byte[BUFFER_SIZE];
        public byte[] SendBuf = new byte[BUFFER_SIZE];

        [XmlIgnore]
        public SocketAsyncEventArgs ReceiveEventArgs = new SocketAsyncEventArgs();
        [XmlIgnore]
        public SocketAsyncEventArgs SendEventArgs = new SocketAsyncEventArgs();
        private EventHandler<SocketAsyncEventArgs> sendCompleted;


        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to rebuild the packet from a
        /// queue message.
        /// </summary>
        public TCPPacketBuffer()
        {
            Buffer = new byte[BUFFER_SIZE];
        }

        public TCPPacketBuffer(EventHandler<SocketAsyncEventArgs> asyncHandler)
        {
            Buffer = new byte[BUFFER_SIZE];
            ReceiveEventArgs.Completed += asyncHandler;
            SendEventArgs.Completed += asyncHandler;
            sendCompleted = asyncHandler;
        }

        /// <summary>
        /// Send command and data to device
        /// </summary>
        /// <param name="cmd">Command to transmit</param>
        /// <param name="data">An array of data, can be null</param>
        /// <param name="len">Length of data array</param>
        /// <returns>Length of the entire sent packet</returns>
        public int WriteCmd(char cmd, byte[] data, ushort len)
        {
            // Header layout: command byte, 16-bit length low byte first, block count, then data
            // from offset 4. A length of 300 gives bytes 0x2C 0x01 and a packet of 304 bytes.
            SendBuf[0] = (byte)cmd;
            SendBuf[1] = (byte)(len & 0xff);
            SendBuf[2] = (byte)(len >> 8);
            SendBuf[3] = (BlkCnt);
            if (len > 0)
            {
                Array.Copy(data, 0, SendBuf, 4, len);
            }
            SendEventArgs.SetBuffer(SendBuf, 0, len + 4);
            // SendBuf must not be rewritten until the Completed handler has run. A send that
            // completes at once raises no Completed event, so the handler is called here.
            if (!Client.SendAsync(SendEventArgs) && sendCompleted != null)
                sendCompleted(Client, SendEventArgs);

            return (len+4);
        }

        /// <summary>
        /// Send command without data to device
        /// </summary>
        /// <param name="cmd">Command to transmit</param>
        /// <returns>Length of the entire sent packet</returns>
        public int WriteCmd(char cmd)
        {
            // A null data array is allowed here because a zero length skips the copy.
            return WriteCmd(cmd, null, 0);
        }

        /// <summary>
        /// Reset busy flag and state variables (DataLength, DataSize, DataSizeReceived);
        /// </summary>
        public void ResetBusy()
        {
            DataLength = 0;
            DataSizeReceived = false;
            DataSize = 0;
            Busy = false;
        }

    }  //end packet class -----------------------------------------------------
}
