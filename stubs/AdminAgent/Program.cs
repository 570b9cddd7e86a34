/*
 * Stand-in for the Quick Access admin agent and the treadstone_qa_service background service, which
 * are not shipped here. It serves both named pipes with the packets of TsDotNetLib.IPCMethods (a
 * command byte, a 32-bit payload length, the payload) and answers in the same form. It keeps what
 * it is set to in memory, writes the Bluelight state to the registry as the real agent does, and
 * creates the mutex that SwitchLock waits on. Run it as administrator before the host example.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace AdminAgent
{
    internal static class Program
    {
        private const string AdminAgentPipeName = "qa_admin_agent";
        private const string ServicePipeName = "treadstone_qa_service";
        private const string QuickAccessRegPath = @"SOFTWARE\OEM\Quick Access";
        // Fan tables this machine offers: silence, normal and performance mode.
        private const long FanTableCapability = 6;

        private static bool switchLockOn;
        private static long fanMode;

        private static void Main()
        {
            using (new Mutex(false, "SwitchLock_sync_9MaLRy2G"))
            {
                new Thread(() => Serve(AdminAgentPipeName)) { IsBackground = true }.Start();
                Console.WriteLine("Serving " + AdminAgentPipeName + " and " + ServicePipeName + "; Ctrl+C ends.");
                Serve(ServicePipeName);
            }
        }

        // Each client is answered on a thread of its own while the next pipe instance waits.
        private static void Serve(string pipeName)
        {
            while (true)
            {
                NamedPipeServerStream pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                pipe.WaitForConnection();
                new Thread(() => Answer(pipeName, pipe)).Start();
            }
        }

        private static void Answer(string pipeName, NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    BinaryReader reader = new BinaryReader(pipe);
                    byte command = reader.ReadByte();
                    byte[] data = reader.ReadBytes(reader.ReadInt32());
                    Console.WriteLine(pipeName + ": command " + command + ", " + data.Length + " bytes");
                    byte[] reply = pipeName == AdminAgentPipeName ? AgentCommand(command, data) : ServiceCommand(command, data);
                    if (reply != null)
                    {
                        // The whole packet goes out in one write, as the plug-ins read each reply with one Read.
                        MemoryStream packet = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(packet);
                        writer.Write(command);
                        writer.Write(reply.Length);
                        writer.Write(reply);
                        pipe.Write(packet.ToArray(), 0, (int)packet.Length);
                    }
                    // Waits for the client to hang up, so that it has read the whole reply.
                    while (pipe.ReadByte() != -1)
                    {
                    }
                }
                catch (IOException e)
                {
                    Console.WriteLine(pipeName + ": " + e.Message);
                }
            }
        }

        private static byte[] AgentCommand(byte command, byte[] data)
        {
            // Command 7 carries the Bluelight state: bit 0 on, bit 1 notifications, bits 2 and up the level.
            if (command == 7)
                TsDotNetLib.Registry.SetValueLM(QuickAccessRegPath, "BluelightState", BitConverter.ToUInt32(data, 0));
            return null;
        }

        private static byte[] ServiceCommand(byte command, byte[] data)
        {
            switch (command)
            {
                case 7:
                    return SwitchLockCommand(BitConverter.ToInt32(data, 0));
                case 8:
                    // Low word 7 selects the fan table; bits 16 to 23 give the mode. The reply is an error code.
                    long input = BitConverter.ToInt64(data, 0);
                    long mode = (input >> 16) & 0xFF;
                    bool valid = (input & 0xFFFF) == 7 && mode <= 3;
                    if (valid)
                        fanMode = mode;
                    return BitConverter.GetBytes(valid ? 0 : 1);
                case 9:
                    // 7 asks for the capability, 519 for the mode; byte 0 of the reply is the error code.
                    int query = BitConverter.ToInt32(data, 0);
                    if (query == 7)
                        return BitConverter.GetBytes(FanTableCapability << 8 | FanTableCapability << 16);
                    return BitConverter.GetBytes(query == 519 ? fanMode << 8 : 1L);
                case 11:
                    RunHelper(data);
                    return null;
            }
            return null;
        }

        // Sub-command 1 sets the drive password lock, 3 clears it, 4 reads it. The reply holds the
        // success flag at byte 0; the state reply also the password flag at 5 and the security status at 10.
        private static byte[] SwitchLockCommand(int subCommand)
        {
            byte[] reply = new byte[subCommand == 4 ? 14 : 1];
            if (subCommand == 1 || subCommand == 3)
                switchLockOn = subCommand == 1;
            else if (subCommand != 4)
                return reply;
            reply[0] = 1;
            if (subCommand == 4)
            {
                reply[5] = (byte)(switchLockOn ? 1 : 0);
                // SecuritySupported, and SecurityEnabled while the lock is on.
                BitConverter.GetBytes(switchLockOn ? 0x3u : 0x1u).CopyTo(reply, 10);
            }
            return reply;
        }

        private static void RunHelper(byte[] data)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
            string file = reader.ReadString();
            reader.ReadInt64();
            string arguments = reader.ReadString();
            try
            {
                Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), arguments);
            }
            catch (Exception e)
            {
                Console.WriteLine(file + ": " + e.Message);
            }
        }
    }
}
