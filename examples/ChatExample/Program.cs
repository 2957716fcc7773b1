/*
 * Runs a console chat front end that acts as either a server or a client, depending on the
 * arguments. Main builds the matching ChatLibrary object and passes it to a loop that reads
 * standard input one line at a time until input ends. In server mode, each line is split into a
 * command word, a name and the remaining text, which drive user listing, pinging, popups and bans.
 * In client mode, the four client events are wired to console output before reading starts. Each
 * line is then sent as a chat message until a send throws, and the client is closed afterwards.
 */
using System;
using System.Net;
using System.Text;
using ChatLibrary;

namespace ChatExample
{
    /// <summary>
    /// "ChatExample server PORT" or "ChatExample client ADDRESS PORT": reads commands or
    /// messages, one a line, from standard input until it ends.
    /// </summary>
    class Program
    {
        #region Private Methods
        static void Main(string[] Arguments)
        {
            // Any other argument count or first word prints the usage line. A malformed port or
            // address makes int.Parse or IPAddress.Parse throw, and nothing here catches that
            // exception.
            if (Arguments.Length == 2 && Arguments[0] == "server")
                RunServer(new Server(int.Parse(Arguments[1])));
            else if (Arguments.Length == 3 && Arguments[0] == "client")
                RunClient(new Client(IPAddress.Parse(Arguments[1]), int.Parse(Arguments[2])));
            else
                Console.WriteLine("usage: ChatExample server PORT | ChatExample client ADDRESS PORT");
            return;
        }
        static void RunServer(Server Instance)
        {
            string Line;
            IPAddress Address;
            while ((Line = Console.ReadLine()) != null)
            {
                // The limit of 3 keeps spaces inside the text, so "ban alice too loud" gives
                // "ban", "alice" and "too loud". Missing parts become "". An empty line yields
                // Words[0] == "", which matches no case.
                string[] Words = Line.Split(new char[] { ' ' }, 3);
                string Name = Words.Length > 1 ? Words[1] : "";
                string Text = Words.Length > 2 ? Words[2] : "";
                switch (Words[0])
                {
                    case "users":
                        foreach (User u in Instance.Users)
                            Console.WriteLine("user " + u.UserName + " " + u.Address);
                        foreach (User u in Instance.Banned)
                            Console.WriteLine("banned " + u.UserName);
                        break;
                    case "ping":
                        Instance.PingAndUpdate();
                        break;
                    case "popup":
                        Instance.SendAction(ChatLibrary.Action.PopupMessage, Encoding.ASCII.GetBytes(Text),
                            Instance.GetUserByName(Name));
                        break;
                    case "ban":
                        Instance.BanUserByName(Name, Text);
                        break;
                    case "banip":
                        // An address that does not parse is ignored without output, while "ban"
                        // passes any name through unchecked.
                        if (IPAddress.TryParse(Name, out Address))
                            Instance.BanUserByIP(Address, Text);
                        break;
                }
            }
            return;
        }
        static void RunClient(Client Instance)
        {
            // Handlers are attached before the read loop, so events that arrive while the user is
            // typing are printed too.
            Instance.WhenMessaged += Message => Console.WriteLine("message: " + Message);
            Instance.WhenDescripted += Description => Console.WriteLine("description: " + Description);
            Instance.WhenActioned += ThisAction => Console.WriteLine("action: " + ThisAction);
            Instance.WhenDisconnected += Reason => Console.WriteLine("disconnected: " + Reason);
            string Line;
            while ((Line = Console.ReadLine()) != null)
            {
                try
                {
                    Instance.SendMessage(Line);
                }
                catch (Exception Error)
                {
                    // Sending fails once the connection is closed.
                    Console.WriteLine("not sent: " + Error.Message);
                    break;
                }
            }
            // Close runs both when input ends and when a failed send breaks the loop.
            Instance.Close();
            return;
        }
        #endregion
    }
}
