// Stand-in for the Outlook application where there is no COM (Mono on Linux): not Outlook, only
// the members that EvbeVex.Databeam.Excel calls through late binding. The class of the ProgID
// Outlook.Application. It sends nothing; Display writes the message to standard output.
using System;

namespace Outlook
{
    public class Application
    {
        /// <summary>A new mail item (ItemType 0, olMailItem).</summary>
        public MailItem CreateItem(int ItemType)
        {
            return new MailItem();
        }
    }

    public class MailItem
    {
        public int BodyFormat { get; set; }
        public int Importance { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public string HTMLBody { get; set; }
        /// <summary>Shows the message, as a stand-in can: on standard output.</summary>
        public void Display(object Modal)
        {
            Console.WriteLine("To: " + To);
            Console.WriteLine("Subject: " + Subject);
            Console.WriteLine("Importance: " + new[] { "low", "normal", "high" }[Importance]);
            Console.WriteLine();
            Console.WriteLine(HTMLBody);
        }
    }
}
