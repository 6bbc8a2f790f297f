// Stand-in for the Exchange server's management cmdlets Get-User, New-Mailbox and Enable-Mailbox, which do not run here.
// The organisation's recipients are kept in the XML file named by the environment variable EXCHANGE_RECIPIENTS,
// else recipients.xml in the current directory: <Recipients><Recipient Name=".." Alias=".." UserPrincipalName=".."
// Database=".." RecipientType="User|UserMailbox"/></Recipients>. A missing file is an organisation with no recipients,
// and every change is written back. As Exchange's cmdlets do, a cmdlet writes an error about a recipient to the
// pipeline's error stream (WrittenError) and Invoke() goes on; an unknown cmdlet or an invalid argument is thrown.
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.Management.Automation.Runspaces
{
    internal static class ExchangeCmdlets
    {
        private static readonly string[] identityAttributes = { "Alias", "Name", "UserPrincipalName" };

        internal static Collection<PSObject> Invoke(Command command, bool bExchange)
        {
            if (bExchange)
            {
                string strPath = Environment.GetEnvironmentVariable("EXCHANGE_RECIPIENTS");
                if (String.IsNullOrEmpty(strPath))
                {
                    strPath = "recipients.xml";
                }
                XElement recipients = File.Exists(strPath) ? XElement.Load(strPath) : new XElement("Recipients");
                Collection<PSObject> results = new Collection<PSObject>();

                switch (command.CommandText.ToLowerInvariant())
                {
                    case "get-user":
                        PSObject user = new PSObject();
                        // Get-User here answers only the attributes stored in the file, fewer
                        // properties than Exchange's Get-User returns.
                        foreach (XAttribute attribute in Existing(recipients, Parameter(command, "Identity", true)).Attributes())
                        {
                            user.Properties.Add(new PSMemberInfo(attribute.Name.LocalName, attribute.Value));
                        }
                        results.Add(user);
                        return results;

                    case "new-mailbox":
                        XElement mailbox = new XElement("Recipient");
                        // The password is only checked for being present and is never stored,
                        // unlike Exchange's New-Mailbox, which sets it on the new account.
                        Parameter(command, "Password", true);
                        foreach (string strAttribute in identityAttributes)
                        {
                            string strValue = Parameter(command, strAttribute, strAttribute != "Alias");
                            if (strValue != null && Find(recipients, strValue) != null)
                            {
                                throw new WrittenError(String.Format("The {0} '{1}' is already being used.", strAttribute, strValue));
                            }
                            mailbox.SetAttributeValue(strAttribute, strValue);
                        }
                        mailbox.SetAttributeValue("Database", Parameter(command, "Database", false));
                        mailbox.SetAttributeValue("RecipientType", "UserMailbox");
                        recipients.Add(mailbox);
                        recipients.Save(strPath);
                        // New-Mailbox answers no objects here, while Exchange's New-Mailbox
                        // outputs the created mailbox.
                        return results;

                    case "enable-mailbox":
                        string strIdentity = Parameter(command, "Identity", true);
                        XElement recipient = Existing(recipients, strIdentity);
                        if ((string)recipient.Attribute("RecipientType") == "UserMailbox")
                        {
                            throw new WrittenError(String.Format("The user '{0}' already has a mailbox.", strIdentity));
                        }
                        recipient.SetAttributeValue("Database", Parameter(command, "Database", false));
                        recipient.SetAttributeValue("RecipientType", "UserMailbox");
                        recipients.Save(strPath);
                        // Enable-Mailbox answers no objects here, while Exchange's Enable-Mailbox
                        // outputs the enabled mailbox.
                        return results;
                }
            }
            throw new InvalidOperationException(String.Format("The term '{0}' is not recognized as the name of a cmdlet, function, script file, or operable program.", command.CommandText));
        }

        private static string Parameter(Command command, string strName, bool bMandatory)
        {
            object value;
            command.Parameters.TryGetValue(strName, out value);
            if (bMandatory && (value == null || value.ToString() == ""))
            {
                throw new ArgumentException(String.Format("Cannot validate argument on parameter '{0}'. The argument is null or empty.", strName));
            }
            return value == null ? null : value.ToString();
        }

        private static XElement Find(XElement recipients, string strIdentity)
        {
            return recipients.Elements("Recipient").FirstOrDefault(recipient => identityAttributes.Any(strAttribute =>
                String.Equals((string)recipient.Attribute(strAttribute), strIdentity, StringComparison.OrdinalIgnoreCase)));
        }

        private static XElement Existing(XElement recipients, string strIdentity)
        {
            XElement recipient = Find(recipients, strIdentity);
            if (recipient == null)
            {
                throw new WrittenError(String.Format("The operation couldn't be performed because object '{0}' couldn't be found.", strIdentity));
            }
            return recipient;
        }
    }

    internal class WrittenError : Exception
    {
        internal WrittenError(string message) : base(message)
        {
        }
    }
}
