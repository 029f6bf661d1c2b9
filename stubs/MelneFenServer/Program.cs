// Local replacement server, run on its own: MelneFenServer [root folder] [port]. Listens on
// 127.0.0.1 only; point the program's ServicePath setting at 127.0.0.1:port. Users come from
// root/users.txt (login password company [roles...] per line). Stops on Enter.
using System;
using System.IO;
using System.Linq;

namespace MelneFenServer
{
	static class Program
	{
		static void Main(string[] args)
		{
			string root = args.Length > 0 ? args[0] : ".";
			int port = args.Length > 1 ? int.Parse(args[1]) : 8080;
			using (var s = LocalServer.Start(root, port))
			{
				string users = Path.Combine(root, "users.txt");
				if (File.Exists(users))
					foreach (var w in File.ReadAllLines(users).Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Where(w => w.Length >= 3))
						s.AgentData.AddUser(w[0], w[1], int.Parse(w[2]), w.Skip(3).ToArray());
				Console.WriteLine("Serving " + Path.GetFullPath(root) + " on 127.0.0.1:" + s.Port + " (http and https); Enter stops.");
				Console.ReadLine();
			}
		}
	}
}
