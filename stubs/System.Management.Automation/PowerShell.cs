// Stand-in for the Windows PowerShell client (System.Management.Automation.dll), holding only what
// ExchangeServerHelper calls. Invoke() runs the commands in the Exchange stand-in, ExchangeOrganization.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Security;

namespace System.Management.Automation
{
    public sealed class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            //The stand-in checks no credentials
        }
    }

    public sealed class PSObject
    {
        private readonly PSPropertyCollection properties;

        internal PSObject(IDictionary<string, object> values)
        {
            properties = new PSPropertyCollection(new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase));
        }

        public PSPropertyCollection Properties
        {
            get { return properties; }
        }
    }

    public sealed class PSPropertyCollection
    {
        private readonly Dictionary<string, object> values;

        internal PSPropertyCollection(Dictionary<string, object> values)
        {
            this.values = values;
        }

        //Exchange's objects carry every property, an unset one as null
        public PSPropertyInfo this[string name]
        {
            // A name the object lacks gives a property whose Value is null here, whereas
            // PowerShell's indexer returns null itself, so reading .Value there throws.
            get
            {
                object value;
                values.TryGetValue(name, out value);
                return new PSPropertyInfo(value);
            }
        }
    }

    public sealed class PSPropertyInfo
    {
        internal PSPropertyInfo(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    public sealed class PSCommand
    {
        internal readonly List<Command> Commands = new List<Command>();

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

    public sealed class PowerShell : IDisposable
    {
        private PowerShell()
        {
            Commands = new PSCommand();
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PSCommand Commands { get; set; }

        public Runspace Runspace { get; set; }

        public Collection<PSObject> Invoke()
        {
            // With no Runspace set, this throws NullReferenceException, whereas PowerShell runs
            // the commands in a local runspace of its own.
            return Runspace.Invoke(Commands.Commands);
        }

        public void Dispose()
        {
        }
    }
}
