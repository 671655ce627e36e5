using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace EvbeVex.Databeam.Tests
{
    /// <summary>aiosmtpd on 127.0.0.1:25, keeping what it receives in a maildir of its own.</summary>
    public sealed class SmtpServer : IDisposable
    {
        private readonly string mailbox = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly Process server;

        public SmtpServer()
        {
            server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "-m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox " + mailbox)
                { UseShellExecute = false });
            // Polls up to 100 times, 100 ms apart, so the server gets about 10 seconds to start
            // listening.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    // A connection that succeeds proves the port is open; it is closed again at
                    // once.
                    using (new TcpClient("127.0.0.1", 25))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            // The object never reaches the caller, so the process and maildir are cleaned up here
            // before throwing.
            Dispose();
            throw new TimeoutException("aiosmtpd did not start on 127.0.0.1:25");
        }

        public string[] Messages()
        {
            // The maildir gets "new" only with the first message, so an empty array is returned
            // until then.
            string received = Path.Combine(mailbox, "new");
            return Directory.Exists(received)
                ? Directory.GetFiles(received).Select(File.ReadAllText).ToArray() : new string[0];
        }

        public void Dispose()
        {
            // Waiting for exit keeps the maildir from being deleted while the server may still
            // write to it.
            server.Kill();
            server.WaitForExit();
            if (Directory.Exists(mailbox))
            {
                Directory.Delete(mailbox, true);
            }
        }
    }

    /// <summary>The mail jobs through the class Excel, as a user calls it.</summary>
    public class MailTests : IClassFixture<SmtpServer>, IDisposable
    {
        private const string Page = "<html><body><table><tr><td>Total</td><td>7.5</td></tr></table></body></html>";
        private readonly SmtpServer smtp;
        private readonly string folder = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly Excel excel = new Excel("");
        private readonly string page;

        public MailTests(SmtpServer smtp)
        {
            this.smtp = smtp;
            page = Path.Combine(folder, "page.html");
            File.WriteAllText(page, Page);
        }

        public void Dispose()
        {
            excel.Dispose();
            Directory.Delete(folder, true);
        }

        private string Received(string subject)
        {
            // Messages from every test in the class share one maildir, so subjects must differ.
            // The trailing newline stops "Page" from matching a longer subject.
            return Assert.Single(smtp.Messages(), message => message.Contains("Subject: " + subject + "\n"));
        }

        [Fact]
        public void SendHTMLMailSendsThePageAsHtml()
        {
            Assert.Equal(0, excel.SendHTMLMail(page, "me@example.org", "you@example.org", "Page",
                "127.0.0.1", "me", "secret"));
            string message = Received("Page");
            // The server adds this header from the envelope recipient.
            Assert.Contains("X-RcptTo: you@example.org", message);
            Assert.Contains("Content-Type: text/html", message);
            Assert.Contains(Page, message);
        }

        [Fact]
        public void SendHTMLMailAttachesTheFiles()
        {
            string attachment = Path.Combine(folder, "fruit.csv");
            File.WriteAllText(attachment, "Total,7.5\r\n");
            Assert.Equal(0, excel.SendHTMLMail(page, "me@example.org", "you@example.org", "Attached",
                "127.0.0.1", "me", "secret", new ArrayList { attachment }));
            string message = Received("Attached");
            Assert.Contains(Page, message);
            Assert.Contains("filename=\"fruit.csv\"", message);
            // The 11 bytes of the file become 16 base64 characters.
            Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("Total,7.5\r\n")), message);
        }

        [Fact]
        public void A50KbPageOrNoFileGivesOneAndSendsNothing()
        {
            string large = Path.Combine(folder, "large.html");
            // 51200 is 50 × 1024 bytes.
            File.WriteAllText(large, new string('x', 51200));
            // Other tests share the server, so the count is compared with its value before, not
            // with zero.
            int before = smtp.Messages().Length;
            Assert.Equal(1, excel.SendHTMLMail(large, "me@example.org", "you@example.org", "Large",
                "127.0.0.1", "", ""));
            Assert.Equal(1, excel.SendHTMLMail(Path.Combine(folder, "none.html"), "me@example.org",
                "you@example.org", "None", "127.0.0.1", "", "", new ArrayList()));
            Assert.Equal(before, smtp.Messages().Length);
        }

        [Fact]
        public void NoServerGivesTwo()
        {
            Assert.Equal(2, excel.SendHTMLMail(page, "me@example.org", "you@example.org", "Nobody",
                "127.0.0.2", "", ""));
        }

        [Fact]
        public void OutlookMailShowsThePageAsAMessage()
        {
            StringWriter shown = new StringWriter();
            TextWriter output = Console.Out;
            Console.SetOut(shown);
            try
            {
                Assert.Equal(0, excel.OutlookMail(page, "you@example.org", "Shown"));
            }
            finally
            {
                // Restored in finally so that a failing call does not leave later output captured.
                Console.SetOut(output);
            }
            Assert.Contains("To: you@example.org", shown.ToString());
            Assert.Contains("Subject: Shown", shown.ToString());
            Assert.Contains(Page, shown.ToString());
        }
    }
}
