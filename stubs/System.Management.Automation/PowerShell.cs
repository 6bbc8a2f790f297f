// Stand-in for Windows PowerShell (System.Management.Automation), which does not run here:
// only the types and members that BeltaNex calls. Commands run in a Runspace (Runspaces.cs)
// against the Exchange cmdlets of ExchangeCmdlets.cs.
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Security;

namespace System.Management.Automation
{
    public class PSCredential
    {
        // The stand-in signs nobody in: the credential is carried to the connection, not checked.
        public PSCredential(string userName, SecureString password)
        {
        }
    }

    public class PSSnapInInfo
    {
    }

    public class PSSnapInException : Exception
    {
    }

    public class PSMemberInfo
    {
        internal PSMemberInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    public class PSObject
    {
        public Collection<PSMemberInfo> Properties { get; } = new Collection<PSMemberInfo>();
    }

    public class PSCommand
    {
        internal readonly Collection<Command> Commands = new Collection<Command>();

        public PSCommand AddCommand(string command)
        {
            Commands.Add(new Command(command));
            return this;
        }

        public PSCommand AddParameter(string parameterName, object value)
        {
            Commands[Commands.Count - 1].Parameters.Add(parameterName, value);
            return this;
        }
    }

    public class PowerShell
    {
        public PSCommand Commands { get; set; } = new PSCommand();

        public Runspace Runspace { get; set; }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        // Written errors are dropped: BeltaNex reads only the results.
        public Collection<T> Invoke<T>()
        {
            Collection<T> results = new Collection<T>();
            foreach (PSObject result in Runspace.Invoke(Commands.Commands, new PipelineReader<object>()))
            {
                // Only PSObject or object works as T here, because the cast throws for other
                // types, whereas PowerShell converts each result to T.
                results.Add((T)(object)result);
            }
            return results;
        }
    }
}
