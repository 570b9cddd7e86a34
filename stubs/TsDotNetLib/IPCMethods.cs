/*
 * Stand-in for TsDotNetLib's IPCMethods, which the real library does not ship here. A command goes
 * down the pipe as one packet: a command byte, the payload length as a 32-bit integer, then the
 * payload. The service answers in the same form, so a caller finds its reply data at offset 5.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace TsDotNetLib
{
    public static class IPCMethods
    {
        public static void SendCommandByNamedPipe(PipeStream pipe, int command, int data)
        {
            Send(pipe, command, BitConverter.GetBytes(data));
        }

        public static void SendCommandByNamedPipe(PipeStream pipe, int command, uint data)
        {
            Send(pipe, command, BitConverter.GetBytes(data));
        }

        public static void SendCommandByNamedPipe(PipeStream pipe, int command, long data)
        {
            Send(pipe, command, BitConverter.GetBytes(data));
        }

        // The helper's path and arguments are length-prefixed UTF-16 strings around the 64-bit flags.
        public static void SendCommandByNamedPipe(PipeStream pipe, int command, string file, long flags, string arguments)
        {
            MemoryStream data = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(data, Encoding.Unicode);
            writer.Write(file);
            writer.Write(flags);
            writer.Write(arguments);
            Send(pipe, command, data.ToArray());
        }

        private static void Send(PipeStream pipe, int command, byte[] data)
        {
            BinaryWriter writer = new BinaryWriter(pipe);
            writer.Write((byte)command);
            writer.Write(data.Length);
            writer.Write(data);
            writer.Flush();
        }
    }
}
