/*
 * Exposes two COM-callable operations that provision mailboxes through PowerShell and report the
 * outcome for each user as XML. Each public method first reads a ServerCredential fragment into
 * the instance fields. ConnectionInfo and MailboxEnabled read those fields later, so the parsing
 * has to finish before any runspace is created. For each UserDetails element, MailboxEnabled runs
 * Get-User first. Only when that lookup does not report a UserMailbox does the method open a
 * runspace and run new-mailbox or Enable-Mailbox. Each processed user adds one MailboxInfo element
 * to the output: Status 1 on success, 0 otherwise.
 */
using System;
using System.Collections.ObjectModel;

using System.Management.Automation;
using System.Management.Automation.Runspaces;

using System.Runtime.InteropServices;
using System.Xml;

namespace BeltaNex
{
    /// <summary>
    /// COM interface for the class. Both members take a credential XML string and a mailbox XML
    /// string. Both return an XML string whose root element is CreateMailbox.
    /// </summary>
    [Guid("87611B5F-551E-41AF-9C91-6F32B638C606")]
    public interface IBeltaNex
    {
        string CreateMailbox(string strServerCredential, string strMailboxTagXml);
        string EnableADMailbox(string strServerCredential, string strMailboxTagXml);
    }

    /// <summary>
    /// ClassInterfaceType.None means COM clients see only the IBeltaNex members, reached through
    /// the ProgId "CreateMailbox".
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("4F93CC13-FE53-474F-BFA3-B54F7260913A"), ProgIdAttribute("CreateMailbox")]
    public class MeldeTor : IBeltaNex
    {
        #region Variables
        /// <summary>
        /// These fields are shared between calls on the same instance and are overwritten by each
        /// ServerCredential element a public method reads. If the credential XML has no such
        /// element, they keep the values from an earlier call, or stay empty strings on the first
        /// call.
        /// </summary>
        string strPass = "";
        string strUri = "";
        string strUsername = "";

        /// <summary>
        /// Compared only against "2003" and "2007". An empty string or any other value, such as
        /// "2010", selects the remote WSMan path. If a ServerCredential element lacks a Version
        /// attribute, this becomes null and the CompareTo calls throw NullReferenceException.
        /// </summary>
        string strServerVersion = "";

        #endregion

        #region Methods

        /// <summary>
        /// Builds a remote connection from strUri, strUsername and strPass. The password is copied
        /// one character at a time into a SecureString because PSCredential takes only that type. A
        /// null strPass (no Password attribute) makes the foreach throw. An empty strUri makes new
        /// Uri throw UriFormatException.
        /// </summary>
        private System.Management.Automation.Runspaces.WSManConnectionInfo ConnectionInfo()
        {
            #region Exchange Connection Info

            // create connection object
            System.Security.SecureString password = new System.Security.SecureString();
            System.Management.Automation.PSCredential powerShellCredential;
            foreach (char c in strPass)
            {
                password.AppendChar(c);
            }
            powerShellCredential = new PSCredential(strUsername, password);

            System.Management.Automation.Runspaces.WSManConnectionInfo wsManInfo = new System.Management.Automation.Runspaces.WSManConnectionInfo(new Uri(strUri), "http://schemas.microsoft.com/powershell/Microsoft.Exchange", powerShellCredential);

            // set Kerberos authentication
            wsManInfo.AuthenticationMechanism = System.Management.Automation.Runspaces.AuthenticationMechanism.Kerberos;

            return wsManInfo;

            #endregion
        }

        #endregion

        /// <summary>
        /// Parses the credentials, then walks every UserDetails element and runs new-mailbox for
        /// each user not already reported as a mailbox. Errors inside the mailbox section are
        /// caught and written as MailboxInfo elements, so the caller still gets a complete
        /// document. Failures while reading the credential XML are outside any try and reach the
        /// caller as exceptions.
        /// </summary>
        public string CreateMailbox(string strServerCredential, string strMailboxTagXml)
        {
            String strXmlOutPut = "";
            const string rootName = "CreateMailbox";
            XmlWriter xWriter = null;
            System.IO.StringWriter sw = new System.IO.StringWriter();
            // StringWriter reports UTF-16 encoding, so WriteStartDocument declares
            // encoding="utf-16" in the returned text.
            xWriter = XmlWriter.Create(sw);
            xWriter.WriteStartDocument();
            xWriter.WriteStartElement(rootName);            

            XmlDocument XmlDoc = new XmlDocument();
            XmlDoc.XmlResolver = null;
            // The loaded document is never read. LoadXml only makes a malformed or multi-root
            // credential string throw before the reader below runs. Setting XmlResolver to null
            // keeps external references from being resolved.
            XmlDoc.LoadXml(strServerCredential);

            XmlReader reader = null;
            XmlReaderSettings _settingsSrvr = new XmlReaderSettings();
            // Skipping whitespace and comments leaves only content nodes for the Name and NodeType
            // test below.
            _settingsSrvr.ConformanceLevel = ConformanceLevel.Fragment;
            _settingsSrvr.IgnoreWhitespace = true;
            _settingsSrvr.IgnoreComments = true;
            reader = XmlReader.Create(new System.IO.StringReader(strServerCredential), _settingsSrvr);
            while (reader.Read())
            {
                // Every matching element overwrites the fields, so with several ServerCredential
                // elements the last one wins. Domain "CORP" and Username "admin" give strUsername
                // "CORP\admin". A missing Domain gives "\admin", because String.Format renders
                // null as empty.
                if ((reader.Name.Equals("ServerCredential"))
                    && (reader.NodeType == XmlNodeType.Element))
                {
                    String strComputerName = reader.GetAttribute("ComputerName");
                   
                    strUri = String.Format("http://{0}/powershell?serializationLevel=Full", strComputerName);
                    String strDomain = reader.GetAttribute("Domain");
                    String strUser = reader.GetAttribute("Username");
                    strUsername = String.Format("{0}\\{1}", strDomain, strUser);
                    strPass = reader.GetAttribute("Password");

                    strServerVersion = reader.GetAttribute("Version");

                }
            }
            reader.Close();

            #region Create Mailbox
            // The outer catch covers a malformed mailbox string at LoadXml. It writes a
            // MailboxInfo with no MailboxName, and no users are processed.
            try
            {
                XmlDoc = new XmlDocument();
                XmlDoc.XmlResolver = null;

                XmlDoc.LoadXml(strMailboxTagXml);

                XmlReader reader_Mailbox = null;
                XmlReaderSettings _settings = new XmlReaderSettings();
                _settings.ConformanceLevel = ConformanceLevel.Fragment;
                _settings.IgnoreWhitespace = true;
                _settings.IgnoreComments = true;
                // An exception anywhere in this loop ends it. UserDetails elements after the
                // failing one get no MailboxInfo; only a single entry without MailboxName records
                // the error.
                try
                {
                    reader_Mailbox = XmlReader.Create(new System.IO.StringReader(strMailboxTagXml), _settings);
                    while (reader_Mailbox.Read())
                    {
                        if ((reader_Mailbox.Name.Equals("UserDetails"))
                            && (reader_Mailbox.NodeType == XmlNodeType.Element))
                        {

                            // Check to see if mailbox is already enabled
                            string strError = "";
                            // MailboxEnabled opens and uses its own runspace. When it returns
                            // true, strError holds "Already created", which is reported with
                            // Status 0, and no second runspace is opened for this user.
                            if (MailboxEnabled(reader_Mailbox.GetAttribute("Alias"), strServerVersion, ref strError) == true)
                            {
                                xWriter.WriteStartElement("MailboxInfo");
                                xWriter.WriteElementString("MailboxName", reader_Mailbox.GetAttribute("Name"));
                                xWriter.WriteElementString("Result", strError);
                                xWriter.WriteElementString("Status", "0");
                                xWriter.WriteEndElement();
                            }
                            else
                            {
                                #region Connect To Exchange Server

                                Runspace runspace;
                                // An exact "2003" or "2007" loads the management snap-in into a
                                // local runspace. Every other value connects remotely through
                                // ConnectionInfo, which rebuilds the credential from the fields
                                // each time.
                                if (strServerVersion.CompareTo("2003") == 0 || strServerVersion.CompareTo("2007") == 0)
                                {
                                    #region Connect to Exchange 2003 or 2007 Server
                                    RunspaceConfiguration rsConfig = RunspaceConfiguration.Create();
                                    PSSnapInException snapInException = null;
                                    rsConfig.AddPSSnapIn(
                                        "Microsoft.Exchange.Management.PowerShell.Admin", out snapInException);
                                    runspace = RunspaceFactory.CreateRunspace(rsConfig);
                                    #endregion
                                }
                                else
                                {
                                    #region Connect to Exchange 2010 Server

                                    runspace = RunspaceFactory.CreateRunspace(ConnectionInfo());
                                    #endregion
                                }
                                // A failed open, for example an unreachable server, is caught by
                                // the inner catch and stops processing of the remaining users.
                                runspace.Open();
                                #endregion

                                #region Create Mailbox
                                Pipeline pipeline = runspace.CreatePipeline();

                                // The using block disposes only the pipeline. The runspace is
                                // closed explicitly on both the failure and the success path.
                                using (pipeline)
                                {
                                    // Every parameter value comes straight from a UserDetails
                                    // attribute. A missing attribute is passed as null.
                                    Command newMailboxCommand = new Command("new-mailbox");

                                    //Parameters
                                    String strMailboxAlias = reader_Mailbox.GetAttribute("Alias");
                                    newMailboxCommand.Parameters.Add("Alias", strMailboxAlias);

                                    String strMailboxDatabase = reader_Mailbox.GetAttribute("Database");
                                    newMailboxCommand.Parameters.Add("Database", strMailboxDatabase);

                                    String strMailboxName = reader_Mailbox.GetAttribute("Name");
                                    newMailboxCommand.Parameters.Add("Name", strMailboxName);

                                    String strMailboxDisplayName = reader_Mailbox.GetAttribute("DisplayName");
                                    newMailboxCommand.Parameters.Add("DisplayName", strMailboxDisplayName);

                                    String strMailboxUserPrincipalName = reader_Mailbox.GetAttribute("UserPrincipalName");
                                    newMailboxCommand.Parameters.Add("UserPrincipalName", strMailboxUserPrincipalName);

                                    // A UserDetails element without a Password attribute throws
                                    // NullReferenceException here. The inner catch handles it, and
                                    // later users are skipped. PowerShell binds the lowercase
                                    // parameter name case-insensitively.
                                    char[] passwordChars = reader_Mailbox.GetAttribute("Password").ToCharArray();
                                    System.Security.SecureString secpassword = new System.Security.SecureString();

                                    foreach (char ss in passwordChars)
                                    {
                                        secpassword.AppendChar(ss);
                                    }
                                    newMailboxCommand.Parameters.Add("password", secpassword);

                                    // Execute all of the commands together in the pipeline.
                                    try
                                    {
                                        pipeline.Commands.Add(newMailboxCommand);
                                        // Invoke throws on terminating errors, while
                                        // non-terminating ones are collected in pipeline.Error.
                                        // The first collected error is rethrown so both kinds
                                        // reach the same catch. The command's output objects are
                                        // discarded.
                                        pipeline.Invoke();
                                        if (pipeline.Error.Count > 0)
                                        {
                                            throw new Exception(pipeline.Error.Read().ToString());
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        xWriter.WriteStartElement("MailboxInfo");
                                        xWriter.WriteElementString("MailboxName", reader_Mailbox.GetAttribute("Name"));
                                        xWriter.WriteElementString("Result", ex.Message);
                                        xWriter.WriteElementString("Status", "0");
                                        xWriter.WriteEndElement();
                                        runspace.Close();
                                        // The runspace is closed before continue, because the jump
                                        // skips the Close at the end of the success path. Continue
                                        // also keeps the success element from being written for
                                        // this user.
                                        continue;
                                    }
                                    xWriter.WriteStartElement("MailboxInfo");
                                    xWriter.WriteElementString("MailboxName", reader_Mailbox.GetAttribute("Name"));
                                    xWriter.WriteElementString("Result", "Mailbox created successfully.");
                                    xWriter.WriteElementString("Status", "1");
                                    xWriter.WriteEndElement();

                                    runspace.Close();
                                    runspace = null;
                                }
                                #endregion
                            }
                        }
                    }
                    // Closed only on a normal end of the loop.
                    reader_Mailbox.Close();
                }
                catch (Exception ex)
                {
                    xWriter.WriteStartElement("MailboxInfo");
                    xWriter.WriteElementString("Result", ex.Message);
                    xWriter.WriteElementString("Status", "0");
                    xWriter.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                xWriter.WriteStartElement("MailboxInfo");
                xWriter.WriteElementString("Result", ex.Message);
                xWriter.WriteElementString("Status", "0");
                xWriter.WriteEndElement();
            }
            #endregion

            // Closes the root on every path that reaches here, so the result is always a complete
            // document. A typical success result is
            // <CreateMailbox><MailboxInfo><MailboxName>n</MailboxName><Result>Mailbox created
            // successfully.</Result><Status>1</Status></MailboxInfo></CreateMailbox>.
            xWriter.WriteEndElement();
            xWriter.WriteEndDocument();
            // XmlWriter buffers its output. Without this Flush, sw.ToString would miss the tail of
            // the document.
            xWriter.Flush();

            xWriter = null;

            strXmlOutPut = sw.ToString();
            sw.Flush();

            return strXmlOutPut;
        }
        /// <summary>
        /// Follows the same parse, check and report sequence as CreateMailbox, but runs
        /// Enable-Mailbox on an existing directory user identified by Alias. The root element is
        /// also named CreateMailbox, so both responses share one shape. Failure handling uses the
        /// bEnabled flag instead of continue, so the runspace is closed at one place for both
        /// outcomes.
        /// </summary>
        public string EnableADMailbox(string strServerCredential, string strMailboxTagXml)
        {
            String strXmlOutPut = "";
            const string rootName = "CreateMailbox";
            XmlWriter xWriter = null;
            System.IO.StringWriter sw = new System.IO.StringWriter();
            xWriter = XmlWriter.Create(sw);
            xWriter.WriteStartDocument();
            xWriter.WriteStartElement(rootName);            

            XmlDocument XmlDoc = new XmlDocument();
            XmlDoc.XmlResolver = null;
            XmlDoc.LoadXml(strServerCredential);

            XmlReader reader = null;
            XmlReaderSettings _settingsSrvr = new XmlReaderSettings();
            _settingsSrvr.ConformanceLevel = ConformanceLevel.Fragment;
            _settingsSrvr.IgnoreWhitespace = true;
            _settingsSrvr.IgnoreComments = true;
            reader = XmlReader.Create(new System.IO.StringReader(strServerCredential), _settingsSrvr);
            while (reader.Read())
            {
                // Identical credential parsing to CreateMailbox, with the same last-element-wins
                // rule and null handling.
                if ((reader.Name.Equals("ServerCredential"))
                    && (reader.NodeType == XmlNodeType.Element))
                {
                    String strComputerName = reader.GetAttribute("ComputerName");
                    strUri = String.Format("http://{0}/powershell?serializationLevel=Full", strComputerName);
                    String strDomain = reader.GetAttribute("Domain");
                    String strUser = reader.GetAttribute("Username");
                    strUsername = String.Format("{0}\\{1}", strDomain, strUser);
                    strPass = reader.GetAttribute("Password");

                    strServerVersion = reader.GetAttribute("Version");
                }
            }
            reader.Close();

            #region Enable Mailbox
            try
            {
                XmlDoc = new XmlDocument();
                XmlDoc.XmlResolver = null;

                XmlDoc.LoadXml(strMailboxTagXml);

                XmlReader reader_Mailbox = null;
                XmlReaderSettings _settings = new XmlReaderSettings();
                _settings.ConformanceLevel = ConformanceLevel.Fragment;
                _settings.IgnoreWhitespace = true;
                _settings.IgnoreComments = true;
                try
                {
                    reader_Mailbox = XmlReader.Create(new System.IO.StringReader(strMailboxTagXml), _settings);
                    while (reader_Mailbox.Read())
                    {
                        if ((reader_Mailbox.Name.Equals("UserDetails"))
                            && (reader_Mailbox.NodeType == XmlNodeType.Element))
                        {
                            // Check to see if mailbox is already enabled
                            string strError = "";
                            // An existing UserMailbox is reported with Status 0 and "Already
                            // created", and Enable-Mailbox is not run.
                            if (MailboxEnabled(reader_Mailbox.GetAttribute("Alias"), strServerVersion, ref strError) == true)
                            {
                                xWriter.WriteStartElement("MailboxInfo");
                                xWriter.WriteElementString("MailboxName", reader_Mailbox.GetAttribute("Name"));
                                xWriter.WriteElementString("Result", strError);
                                xWriter.WriteElementString("Status", "0");
                                xWriter.WriteEndElement();
                            }
                            else
                            {
                                #region Connect To Exchange Server

                                Runspace runspace;

                                // Same version switch as in CreateMailbox: exact "2003" or "2007"
                                // selects the local snap-in runspace, and anything else selects
                                // the remote endpoint.
                                if (strServerVersion.CompareTo("2003") == 0 || strServerVersion.CompareTo("2007") == 0)
                                {
                                    RunspaceConfiguration rsConfig = RunspaceConfiguration.Create();
                                    PSSnapInException snapInException = null;
                                    rsConfig.AddPSSnapIn(
                                        "Microsoft.Exchange.Management.PowerShell.Admin", out snapInException);
                                    runspace = RunspaceFactory.CreateRunspace(rsConfig);
                                }
                                else
                                {
                                    runspace = RunspaceFactory.CreateRunspace(ConnectionInfo());
                                }
                                runspace.Open();
                                #endregion

                                #region Enable Mailbox
                                Pipeline pipeline = runspace.CreatePipeline();

                                using (pipeline)
                                {
                                    Command enableMailboxCommand = new Command("Enable-Mailbox");

                                    String strMailboxAlias = reader_Mailbox.GetAttribute("Alias");
                                    // The Alias attribute is used as the Identity of the user to
                                    // enable. Name is used only in the report.
                                    enableMailboxCommand.Parameters.Add("Identity", strMailboxAlias);

                                    String strMailboxDatabase = reader_Mailbox.GetAttribute("Database");
                                    enableMailboxCommand.Parameters.Add("Database", strMailboxDatabase);

                                    // Starts true and is cleared only by the catch, so exactly one
                                    // MailboxInfo is written per user that reaches this point.
                                    bool bEnabled = true;
                                    // Execute all of the commands together in the pipeline.
                                    try
                                    {
                                        pipeline.Commands.Add(enableMailboxCommand);
                                        pipeline.Invoke();
                                        // Non-terminating errors do not make Invoke throw, so the
                                        // first one is rethrown to mark the user as failed.
                                        if (pipeline.Error.Count > 0)
                                        {
                                            throw new Exception(pipeline.Error.Read().ToString());
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        bEnabled = false;
                                        xWriter.WriteStartElement("MailboxInfo");
                                        xWriter.WriteElementString("MailboxName", reader_Mailbox.GetAttribute("Name"));
                                        xWriter.WriteElementString("Result", ex.Message);
                                        xWriter.WriteElementString("Status", "0");
                                        xWriter.WriteEndElement();
                                    }
                                    if (bEnabled)
                                    {
                                        xWriter.WriteStartElement("MailboxInfo");
                                        xWriter.WriteElementString("MailboxName", reader_Mailbox.GetAttribute("Name"));
                                        xWriter.WriteElementString("Result", "Mailbox enabled successfully.");
                                        xWriter.WriteElementString("Status", "1");
                                        xWriter.WriteEndElement();
                                    }

                                    // Reached after both success and failure, because the catch
                                    // does not leave the loop iteration.
                                    runspace.Close();
                                    runspace = null;
                                }
                                #endregion
                            }
                        }
                    }
                    reader_Mailbox.Close();
                }
                catch (Exception ex)
                {
                    xWriter.WriteStartElement("MailboxInfo");
                    xWriter.WriteElementString("Result", ex.Message);
                    xWriter.WriteElementString("Status", "0");
                    xWriter.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                xWriter.WriteStartElement("MailboxInfo");
                xWriter.WriteElementString("Result", ex.Message);
                xWriter.WriteElementString("Status", "0");
                xWriter.WriteEndElement();
            }
            #endregion

            xWriter.WriteEndElement();
            xWriter.WriteEndDocument();
            xWriter.Flush();

            xWriter = null;

            strXmlOutPut = sw.ToString();
            sw.Flush();
            return strXmlOutPut;
        }

        /// <summary>
        /// Reports whether Get-User finds the given identity with RecipientType equal to
        /// "UserMailbox", compared ignoring case. Only the first returned object is examined. An
        /// empty result, another recipient type such as "User", or any exception during invocation
        /// yields false, which lets the caller go on to create or enable. The strServerVersion
        /// parameter shadows the field of the same name. Exceptions from creating or opening the
        /// runspace are outside the try and reach the caller.
        /// </summary>
        private bool MailboxEnabled(String mailbox, String strServerVersion, ref String strError)
        {
            Runspace runspace;

            if (strServerVersion.CompareTo("2003") == 0 || strServerVersion.CompareTo("2007") == 0)
            {
                RunspaceConfiguration rsConfig = RunspaceConfiguration.Create();
                PSSnapInException snapInException = null;
                rsConfig.AddPSSnapIn(
                    "Microsoft.Exchange.Management.PowerShell.Admin", out snapInException);
                runspace = RunspaceFactory.CreateRunspace(rsConfig);
            }
            else
            {
                runspace = RunspaceFactory.CreateRunspace(ConnectionInfo());
            }
            // Disposing at the end of the using block also covers the early returns at 454 and
            // 464, which bypass the explicit Close.
            using (runspace)
            {
                runspace.Open();
                PowerShell powershell = PowerShell.Create();

                PSCommand command = new PSCommand();
                command.AddCommand("Get-User");
                command.AddParameter("Identity", mailbox);
                powershell.Commands = command;

                try
                {
                    // The runspace is assigned inside the try, so binding or invocation failures
                    // are both caught below.
                    powershell.Runspace = runspace;

                    Collection<PSObject> mailboxResults = powershell.Invoke<PSObject>();

                    if (mailboxResults.Count == 0)
                    {
                        return false;
                    }

                    foreach (PSMemberInfo member in mailboxResults[0].Properties)
                    {
                        if (member.Name == "RecipientType")
                        {
                            // A null RecipientType value makes ToString throw. The catch turns
                            // that into a false result.
                            if (String.Equals(member.Value.ToString(), "UserMailbox", StringComparison.OrdinalIgnoreCase))
                            {
                                strError = "Already created";
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception text goes only to the console, and the method falls through to
                    // return false.
                    Console.WriteLine(ex.Message);
                }
                runspace.Close();
            }

            return false;

        }
    }
}
