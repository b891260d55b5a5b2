// Stand-in for a Thales payShield HSM: a TCP server answering the host commands src/Encoder.cs sends
// (framing and commands: shared/gaps/hosts.md §2). Keys "under LMK" are 'U' + 32 hex = two-key 3DES-ECB of the
// clear key under the fixed test LMK in Hsm.cs (one LMK for every key type, no variants).
// Run: mono ThalesHsm.exe <port> [<parentPid>]   (stops when parentPid is gone; one command per connection)
// Key tool: mono ThalesHsm.exe --lmk-encrypt <32 hex>   prints the key as 'U' + 32 hex under the test LMK.
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ThalesHsm
{
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length == 2 && args[0] == "--lmk-encrypt")
			{
				Console.WriteLine(Hsm.ToLmk(Hsm.H(args[1])));
				return 0;
			}
			int port;
			if (args.Length < 1 || !int.TryParse(args[0], out port))
			{
				Console.Error.WriteLine("usage: ThalesHsm.exe <port> [<parentPid>] | --lmk-encrypt <32 hex>");
				return 2;
			}
			if (args.Length > 1)
			{
				int pid = int.Parse(args[1]);
				new Thread(() => { while (true) { Thread.Sleep(1000); try { if (Process.GetProcessById(pid).HasExited) Environment.Exit(0); } catch { Environment.Exit(0); } } }) { IsBackground = true }.Start();
			}
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("ThalesHsm: 127.0.0.1:" + port);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				ThreadPool.QueueUserWorkItem(_ => serve(client));
			}
		}

		// [2-byte length][message] in, the reply with its 2-byte length out in one write
		static void serve(TcpClient client)
		{
			using (client)
			{
				try
				{
					NetworkStream stream = client.GetStream();
					byte[] len = read(stream, 2);
					// The connection closes after this one reply, while a real payShield keeps
					// serving further commands on the same connection.
					byte[] reply = Hsm.process(read(stream, len[0] << 8 | len[1]));
					byte[] output = new byte[reply.Length + 2];
					output[0] = (byte)(reply.Length >> 8);
					output[1] = (byte)reply.Length;
					reply.CopyTo(output, 2);
					stream.Write(output, 0, output.Length);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine("ThalesHsm: " + e.Message);
				}
			}
		}

		static byte[] read(NetworkStream stream, int n)
		{
			byte[] data = new byte[n];
			for (int got = 0, k; got < n; got += k)
				if ((k = stream.Read(data, got, n - got)) == 0) throw new Exception("connection closed");
			return data;
		}
	}
}
