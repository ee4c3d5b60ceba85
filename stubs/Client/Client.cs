// Stand-in for the sending device on the far end of the cable: sends a real file over the
// client's end of the null-modem line with OBEX-style packets (connect 80, puts 02, the last
// put 82, disconnect 81), sizing the puts from the file and the server's connect answer.
// Prints each answer in hex and exits with 1 when an answer is not the one expected.
// Use: mono Client.exe <client end> <file> [name to send]
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Client
{
    public static class Client
    {
        static FileStream lineIn, lineOut;   // two streams: Mono's FileStream mixes reads into its writes on a terminal

        static int Main(string[] args)
        {
            byte[] data = File.ReadAllBytes(args[1]);
            byte[] name = Encoding.Unicode.GetBytes((args.Length > 2 ? args[2] : Path.GetFileName(args[1])) + "\0");
            lineIn = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            lineOut = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);

            Send(Packet(0x80, new byte[] { 0x10, 0x00 }, BitConverter.GetBytes((short)1024)));
            byte[] answer = Expect(new byte[] { 0xA0, 0x07, 0x00, 0x10, 0x00 }, 7);
            if (answer == null)
                return 1;
            int maxPacket = BitConverter.ToInt16(answer, 5);

            byte[] headers = Concat(Header(0x01, name), new byte[] { 0xC3 }, BitConverter.GetBytes(data.Length));
            int sent = 0;
            while (true)
            {
                int chunk = Math.Min(data.Length - sent, maxPacket - 6 - headers.Length);
                bool last = sent + chunk == data.Length;
                Send(Packet(last ? (byte)0x82 : (byte)0x02, headers, Header(last ? (byte)0x49 : (byte)0x48, data.Skip(sent).Take(chunk).ToArray())));
                if (Expect(new byte[] { last ? (byte)0xA0 : (byte)0x90, 0x03, 0x00 }, 3) == null)
                    return 1;
                sent += chunk;
                headers = new byte[0];
                if (last)
                    break;
            }

            Send(Packet(0x81));
            if (Expect(new byte[] { 0xA0, 0x03, 0x00 }, 3) == null || Expect(new byte[] { 0x81, 0x03, 0x00 }, 3) == null)
                return 1;
            Console.WriteLine("Sent {0} bytes.", data.Length);
            return 0;
        }

        static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(part => part).ToArray();
        }

        // opcode, length of the whole packet (2 bytes), then the rest
        public static byte[] Packet(byte opcode, params byte[][] rest)
        {
            byte[] body = Concat(rest);
            return Concat(new byte[] { opcode }, BitConverter.GetBytes((short)(3 + body.Length)), body);
        }

        // header id, length of the whole header (2 bytes), then its bytes
        public static byte[] Header(byte id, byte[] value)
        {
            return Concat(new byte[] { id }, BitConverter.GetBytes((short)(3 + value.Length)), value);
        }

        static void Send(byte[] packet)
        {
            lineOut.Write(packet, 0, packet.Length);
            lineOut.Flush();
        }

        // reads an answer of the given length; null, and a message, when it does not begin as expected
        static byte[] Expect(byte[] expected, int length)
        {
            byte[] answer = new byte[length];
            for (int read = 0; read < length; )
                read += lineIn.Read(answer, read, length - read);
            Console.WriteLine(BitConverter.ToString(answer).Replace("-", " "));
            if (answer.Take(expected.Length).SequenceEqual(expected))
                return answer;
            Console.WriteLine("Expected " + BitConverter.ToString(expected).Replace("-", " "));
            return null;
        }
    }
}
