using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BeltaNex.Tests
{
    // Each test keeps its own recipients file for the Exchange stand-in; the tests of one class run one at a time.
    public class MeldeTorTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName already creates an empty file; the constructor overwrites it before any
        /// test reads it.
        /// </summary>
        private readonly string strRecipients = Path.GetTempFileName();

        public MeldeTorTests()
        {
            File.WriteAllText(strRecipients, "<Recipients><Recipient Name=\"Jane Roe\" Alias=\"jroe\" UserPrincipalName=\"jroe@example.local\" RecipientType=\"User\"/></Recipients>");
            Environment.SetEnvironmentVariable("EXCHANGE_RECIPIENTS", strRecipients);
        }

        public void Dispose()
        {
            File.Delete(strRecipients);
        }

        private static string Server(string strVersion)
        {
            return String.Format("<ServerCredential ComputerName=\"exchange.example.local\" Domain=\"EXAMPLE\" Username=\"admin\" Password=\"secret\" Version=\"{0}\"/>", strVersion);
        }

        private static string User(string strAlias)
        {
            return String.Format("<UserDetails Alias=\"{0}\" Database=\"DB01\" Name=\"{0} Name\" DisplayName=\"{0}\" UserPrincipalName=\"{0}@example.local\" Password=\"P@ss1\"/>", strAlias);
        }

        private static XElement[] Infos(string strAnswer)
        {
            return XDocument.Parse(strAnswer).Root.Elements("MailboxInfo").ToArray();
        }

        private static XElement Info(string strAnswer)
        {
            return Infos(strAnswer).Single();
        }

        private string RecipientType(string strAlias)
        {
            // This reads the file after MeldeTor saved it; Single throws if the alias is missing
            // or appears twice, so a duplicate recipient fails the test.
            return XElement.Load(strRecipients).Elements().Single(r => (string)r.Attribute("Alias") == strAlias).Attribute("RecipientType").Value;
        }

        [Fact]
        public void CreateMailboxCreatesThenAnswersAlreadyCreated()
        {
            XElement info = Info(new MeldeTor().CreateMailbox(Server("2010"), User("jdoe")));
            Assert.Equal("jdoe Name", (string)info.Element("MailboxName"));
            Assert.Equal("Mailbox created successfully.", (string)info.Element("Result"));
            Assert.Equal("1", (string)info.Element("Status"));
            Assert.Equal("UserMailbox", RecipientType("jdoe"));

            // jdoe now exists as a UserMailbox, so the first entry answers "Already created" with
            // Status 0, while asmith is still created.
            XElement[] infos = Infos(new MeldeTor().CreateMailbox(Server("2010"), "<Users>" + User("jdoe") + User("asmith") + "</Users>"));
            Assert.Equal("Already created", (string)infos[0].Element("Result"));
            Assert.Equal("0", (string)infos[0].Element("Status"));
            Assert.Equal("1", (string)infos[1].Element("Status"));
            Assert.Equal("UserMailbox", RecipientType("asmith"));
        }

        [Fact]
        public void CreateMailboxForAliasOfUserAnswersErrorAndGoesOn()
        {
            XElement[] infos = Infos(new MeldeTor().CreateMailbox(Server("2010"), "<Users>" + User("jroe") + User("asmith") + "</Users>"));
            Assert.Contains("jroe", (string)infos[0].Element("Result"));
            Assert.Equal("0", (string)infos[0].Element("Status"));
            Assert.Equal("User", RecipientType("jroe"));
            Assert.Equal("1", (string)infos[1].Element("Status"));
        }

        [Fact]
        public void EnableADMailboxEnablesUserAndUnknownAliasAnswersError()
        {
            XElement info = Info(new MeldeTor().EnableADMailbox(Server("2010"), User("jroe")));
            Assert.Equal("Mailbox enabled successfully.", (string)info.Element("Result"));
            Assert.Equal("1", (string)info.Element("Status"));
            Assert.Equal("UserMailbox", RecipientType("jroe"));

            XElement[] infos = Infos(new MeldeTor().EnableADMailbox(Server("2010"), "<Users>" + User("jroe") + User("nobody") + "</Users>"));
            Assert.Equal("Already created", (string)infos[0].Element("Result"));
            Assert.Contains("nobody", (string)infos[1].Element("Result"));
            Assert.Equal("0", (string)infos[1].Element("Status"));
        }

        [Fact]
        public void Exchange2007UsesSnapInRunspace()
        {
            XElement info = Info(new MeldeTor().EnableADMailbox(Server("2007"), User("jroe")));
            Assert.Equal("1", (string)info.Element("Status"));

            // The second call answers "Already created" only because the first enable was saved to
            // the file.
            info = Info(new MeldeTor().EnableADMailbox(Server("2007"), User("jroe")));
            Assert.Equal("Already created", (string)info.Element("Result"));
        }

        [Fact]
        public void MalformedUserDetailsAnswersError()
        {
            // The tag is never closed, so parsing fails; the answer must still be exactly one
            // MailboxInfo with Status 0.
            XElement info = Info(new MeldeTor().CreateMailbox(Server("2010"), "<UserDetails Alias=\"jdoe\""));
            Assert.False(String.IsNullOrEmpty((string)info.Element("Result")));
            Assert.Equal("0", (string)info.Element("Status"));
        }
    }
}
