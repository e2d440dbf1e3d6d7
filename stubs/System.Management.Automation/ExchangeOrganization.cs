// Stand-in for the Exchange Server 2010 organisation behind the remote PowerShell endpoint: mail contacts
// and distribution groups kept in memory for the life of the process, and the cmdlets that
// ExchangeServerHelper sends them. There is no e-mail address policy to apply.
using System.Collections.Generic;
using System.Linq;

namespace System.Management.Automation.Runspaces
{
    internal static class ExchangeOrganization
    {
        private static readonly string[] IdentityProperties = { "Name", "Alias", "SamAccountName", "PrimarySmtpAddress" };
        private static readonly string[] NotProperties = { "Identity", "Confirm", "Force" };
        private static readonly List<Dictionary<string, object>> recipients = new List<Dictionary<string, object>>();

        internal static IEnumerable<PSObject> Run(string cmdlet, Dictionary<string, object> parameters)
        {
            string kind = cmdlet.EndsWith("-MailContact") ? "MailContact" : cmdlet.EndsWith("-DistributionGroup") ? "DistributionGroup" : null;
            Dictionary<string, object> recipient;
            switch (kind == null ? cmdlet : cmdlet.Substring(0, cmdlet.IndexOf('-')))
            {
                case "New":
                    foreach (string unique in new[] { "Name", "Alias" })
                    {
                        if (recipients.Any(r => Matches(Get(r, unique), Get(parameters, unique))))
                            throw new InvalidOperationException(string.Format("The {0} '{1}' is already being used.", unique, parameters[unique]));
                    }
                    recipient = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    recipient["RecipientType"] = kind;
                    recipient["DisplayName"] = Get(parameters, "Name");
                    // When no Alias is passed, the recipient here gets none, whereas Exchange
                    // generates an alias from the name.
                    Set(recipient, parameters);
                    if (recipient.ContainsKey("ExternalEmailAddress"))
                    {
                        if (!recipient.ContainsKey("PrimarySmtpAddress")) recipient["PrimarySmtpAddress"] = recipient["ExternalEmailAddress"];
                        recipient["ExternalEmailAddress"] = "SMTP:" + recipient["ExternalEmailAddress"];
                    }
                    recipients.Add(recipient);
                    return Write(new[] { recipient });
                case "Get":
                    if (parameters.ContainsKey("Identity")) return Write(Find(kind, parameters["Identity"]));
                    // Anr here is only a case-insensitive prefix match on Name, Alias,
                    // SamAccountName and PrimarySmtpAddress, whereas Exchange's ambiguous name
                    // resolution also searches display, first and last names.
                    return Write(recipients.Where(r => kind.Equals(r["RecipientType"])
                        && (!parameters.ContainsKey("OrganizationalUnit") || Matches(Get(r, "OrganizationalUnit"), parameters["OrganizationalUnit"]))
                        && (!parameters.ContainsKey("Anr") || IdentityProperties.Any(name => Get(r, name) is string
                            && ((string)Get(r, name)).StartsWith((string)parameters["Anr"], StringComparison.OrdinalIgnoreCase)))));
                case "Set":
                    Set(Resolve(kind, parameters["Identity"]), parameters);
                    break;
                case "Remove":
                    recipient = Resolve(kind, parameters["Identity"]);
                    recipients.Remove(recipient);
                    foreach (Dictionary<string, object> group in recipients.Where(r => r.ContainsKey("Members")))
                    {
                        group["Members"] = ((string[])group["Members"]).Where(member => member != (string)recipient["Name"]).ToArray();
                    }
                    break;
                case "Add-DistributionGroupMember":
                    recipient = Resolve("DistributionGroup", parameters["Identity"]);
                    string[] members = (string[])Get(recipient, "Members") ?? new string[0];
                    recipient["Members"] = members.Concat(new[] { (string)Resolve(null, parameters["Member"])["Name"] }).ToArray();
                    break;
                case "Update-Recipient":
                    // Here the recipient is only looked up, so an unknown identity throws and
                    // nothing changes, whereas Exchange's Update-Recipient also applies e-mail
                    // address policies and address lists to the recipient.
                    Resolve(null, parameters["Identity"]);
                    break;
                default:
                    throw new InvalidOperationException(string.Format("The term '{0}' is not recognized as the name of a cmdlet.", cmdlet));
            }
            return new PSObject[0];
        }

        private static object Get(Dictionary<string, object> values, string name)
        {
            object value;
            values.TryGetValue(name, out value);
            return value;
        }

        private static void Set(Dictionary<string, object> recipient, Dictionary<string, object> parameters)
        {
            foreach (KeyValuePair<string, object> parameter in parameters.Where(p => !NotProperties.Contains(p.Key, StringComparer.OrdinalIgnoreCase)))
            {
                recipient[parameter.Key] = parameter.Value;
            }
        }

        private static bool Matches(object value, object identity)
        {
            return value is string && identity != null && string.Equals((string)value, identity.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        //The first recipient of the kind (any kind where null), in the order they were made, that the identity names
        private static IEnumerable<Dictionary<string, object>> Find(string kind, object identity)
        {
            return recipients.Where(r => (kind == null || kind.Equals(r["RecipientType"]))
                && IdentityProperties.Any(name => Matches(Get(r, name), identity))).Take(1);
        }

        private static Dictionary<string, object> Resolve(string kind, object identity)
        {
            Dictionary<string, object> recipient = Find(kind, identity).FirstOrDefault();
            if (recipient == null)
                throw new InvalidOperationException(string.Format("The operation couldn't be performed because object '{0}' couldn't be found.", identity));
            return recipient;
        }

        private static IEnumerable<PSObject> Write(IEnumerable<Dictionary<string, object>> found)
        {
            return found.Select(r => new PSObject(r)).ToList();
        }
    }
}
