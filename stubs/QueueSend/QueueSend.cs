// Stand-in for the device gateway (another program) that puts the trucks' packets on a customer's
// queue: one NorleRio.TCPPacketBuffer, sent with XmlMessageFormatter to .\private$\CODE.
//   mono QueueSend.exe CODE DEVID VERS HEXBYTES
// HEXBYTES is the whole packet: Data[0] is the command letter and the payload starts at Data[5].
using System;
using System.Messaging;
using NorleRio;

static class QueueSend
{
    static void Main(string[] args)
    {
        TCPPacketBuffer b = new TCPPacketBuffer();
        b.DevId = int.Parse(args[1]);
        b.Vers = byte.Parse(args[2]);
        string hex = args[3];
        b.DataLength = hex.Length / 2;
        for (int i = 0; i < b.DataLength; i++)
            b.Data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        using (MessageQueue q = new MessageQueue(string.Format(".\\private$\\{0}", args[0])))
        {
            q.Formatter = new XmlMessageFormatter(new Type[] { typeof(TCPPacketBuffer) });
            q.Send(b);
        }
    }
}
