/*
 * Manages Exchange mail contacts and distribution groups from SharePoint code by running Exchange
 * cmdlets over remote PowerShell (WSMan). Each operation builds a PSCredential from a fixed
 * account name and a password read from app settings, then a WSManConnectionInfo aimed at the
 * server's /powershell endpoint with Kerberos. Most operations then open one or more runspaces
 * inside SPSecurity.RunWithElevatedPrivileges, invoke cmdlets and read properties off the returned
 * PSObjects. A mail contact is expected to exist before CreateDLandMembers adds it to a new group,
 * and UpdateDLandMembers removes the old group before handing off to CreateDLandMembers. Shared
 * static state is limited to errorMessage, the IS_ERROR flag and the constants, and all
 * diagnostics go to the Windows Application event log through the three Log methods.
 */
using System.Web;
using System.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Text;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Principal;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Configuration;
using Microsoft.SharePoint;


namespace ExchangeServerWebPart
{
    /// <summary>
    /// Stateless apart from the static fields below, so every public method can be called on its
    /// own; none of them reuse a connection, and each builds its credential and connection info
    /// from scratch on every call.
    /// </summary>
    public static class ExchangeServerHelper
    {
        /// <summary>
        /// Holds the full exception text from the last failed read in GetOrganizationalUnit or
        /// GetOrganizationalUnits; both methods reset it to empty on entry, so it only reflects the
        /// most recent call.
        /// </summary>
        private static string errorMessage = "";
        /// <summary>
        /// Reset to false at the start of CheckIfDistributionListExist and
        /// CheckIfContactEmailIsPresent and set to true when either fails, letting a caller tell
        /// "not found" (false result, flag false) apart from "could not check" (flag true). Being
        /// static and shared, concurrent callers overwrite each other's value.
        /// </summary>
        public static bool IS_ERROR = false;
        /// <summary>
        /// Event source name under which all three Log methods write; it is registered in the
        /// Application log on first use if it does not yet exist.
        /// </summary>
        private const string EVENT_LOG_SOURCE_NAME = "Connecting with Exchange Server 2010";
        /// <summary>
        /// Name of the Windows event log that the source is registered in and that entries are
        /// written to.
        /// </summary>
        private const string strLogType = "Application";
        private const string EXCHANGE_NAME = "mailserver01.example";
        /// <summary>
        /// Account name paired with EXCHANGE_PASSWORD to build the PSCredential; both must be
        /// non-empty or the credential is left null.
        /// </summary>
        private const string EXCHANGE_USERNAME = @"DOMAIN\ExchangeServiceAccount";
        /// <summary>
        /// Read once when the type is initialized; if the setting is absent the null-coalescing
        /// fallback yields an empty string, which makes every connecting method skip building a
        /// credential and pass null to WSManConnectionInfo.
        /// </summary>
        private static readonly string EXCHANGE_PASSWORD = ConfigurationManager.AppSettings["EXCHANGE_PASSWORD"] ?? "";

        /// <summary>
        /// Returns the raw "OU_for_contact_creation" setting as one string, without splitting on
        /// commas the way GetOrganizationalUnits does. It never returns null or empty: the finally
        /// block throws whenever no value was obtained, so callers such as the "Get" branch of
        /// WorkwithExchangeServer, CreateDLandMembers and CheckIfContactEmailIsPresent receive an
        /// exception instead of an empty OU.
        /// </summary>
        public static string GetOrganizationalUnit()
        {
            errorMessage = "";
            string organizationalUnit = null;

            try
            {

                // The setting is read twice, once for the check and once for the value; a missing
                // key yields null here and leaves organizationalUnit null, which the finally block
                // turns into an exception.
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["OU_for_contact_creation"]))
                {
                    organizationalUnit = ConfigurationManager.AppSettings["OU_for_contact_creation"];
                }
            }
            catch (Exception ex)
            {
                // A failure while reading configuration is logged here, but the caller still sees
                // only the generic "No organizational Unit found" exception raised from finally,
                // because organizationalUnit is still null at that point.
                errorMessage = ex.ToString();
                ExchangeServerHelper.LogError(errorMessage);
            }
            finally
            {
                // Runs after both the normal path and the catch path, so this is the single place
                // where an unset or empty setting becomes an exception.
                if (string.IsNullOrEmpty(organizationalUnit))
                {
                    throw new Exception("No organizational Unit found");
                }
            }

            return organizationalUnit;
        }

        /// <summary>
        /// Returns the same "OU_for_contact_creation" setting split on commas into separate
        /// entries. It does not throw: when the setting is missing or empty, the resulting
        /// exception is logged and null is returned, so callers must check for null before use.
        /// </summary>
        public static string[] GetOrganizationalUnits()
        {
            errorMessage = "";
            string[] arrayOfOUs = null;
            string temporaryStr = null;

            try
            {
                // If the key is missing, AppSettings returns null and reading Length throws; if it
                // is an empty string, temporaryStr stays null and the Contains call below throws.
                // In both cases control reaches the catch block and the method returns null.
                if (ConfigurationManager.AppSettings["OU_for_contact_creation"].Length > 0)
                {
                    temporaryStr = ConfigurationManager.AppSettings["OU_for_contact_creation"];
                }

                // Entries are split on every comma and not trimmed, so a setting of "A,B, C"
                // yields "A", "B" and " C" with the leading space kept.
                if (temporaryStr.Contains(","))
                {
                    char[] splitOn = {','};
                    arrayOfOUs = temporaryStr.Split(splitOn);
                }
                else
                {
                    // A value without commas is still wrapped in a one-element array, so callers
                    // can always iterate the result when it is not null.
                    arrayOfOUs = new string[] { temporaryStr };
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
                ExchangeServerHelper.LogError(errorMessage);
            }

            return arrayOfOUs;
        }

        /// <summary>
        /// Only builds and configures a WSManConnectionInfo and logs its URI; it never opens a
        /// runspace or contacts the server. A true result therefore means the connection settings
        /// could be constructed, and false means an exception was thrown and logged while building
        /// them.
        /// </summary>
        public static bool ConnectWithExchangeServer()
        {
            // Written from inside the elevated delegate and read after RunWithElevatedPrivileges
            // returns; the delegate runs synchronously, so the value is final by the time it is
            // returned.
            bool isOperationSuccessfull = false;
            PSCredential credential = null;

            // The delegate runs under the SharePoint application pool identity rather than the
            // calling user, and any exception thrown inside it escapes to the caller unless caught
            // within the delegate, as it is here.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                try
                {
                    // The credential is built only when both the account name and the configured
                    // password are non-empty; otherwise null is passed to WSManConnectionInfo
                    // below.
                    if (EXCHANGE_USERNAME.Length > 0 && EXCHANGE_PASSWORD.Length > 0)
                    {
                        // PSCredential accepts the password only as a SecureString, so the plain
                        // configured string is copied into one character by character.
                        SecureString secure = new SecureString();
                        foreach (char c in EXCHANGE_PASSWORD)
                        {
                            secure.AppendChar(c);
                        }
                        credential = new PSCredential(EXCHANGE_USERNAME, secure);
                    }
                    // The shell URI selects the Exchange-specific remote PowerShell configuration
                    // on the server, which is what exposes cmdlets such as New-MailContact and
                    // Get-DistributionGroup to the session.
                    WSManConnectionInfo wsManConnectionInfo = new WSManConnectionInfo(new Uri("http://" + EXCHANGE_NAME + "/powershell"),
                        "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                       credential);

                    if (wsManConnectionInfo != null)
                    {
                        // Kerberos is set after construction and before any runspace is created
                        // from this object; the endpoint URI itself uses plain http.
                        wsManConnectionInfo.AuthenticationMechanism = AuthenticationMechanism.Kerberos;
                        ExchangeServerHelper.LogSuccess("Connection information is successfully found:" + wsManConnectionInfo.ConnectionUri.ToString());
                        isOperationSuccessfull = true;
                    }
                    else
                    {
                        throw new Exception("Unable to make the connection, please check username or password");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in building the connection info is logged and reported as false
                    // instead of being rethrown.
                    isOperationSuccessfull = false;
                    ExchangeServerHelper.LogError(ex.ToString());
                }
            });
            return isOperationSuccessfull;

        }

        /// <summary>
        /// Creates one mail contact and reports success as a bool; unlike the other operations it
        /// runs under the caller's identity, not inside RunWithElevatedPrivileges. Name is used for
        /// both Name and Alias, FirstName for both FirstName and DisplayName, and the email
        /// argument is a local part to which a fixed domain is appended. Cmdlet failures are
        /// logged, rethrown from the inner catch, then logged again by the outer catch, so the
        /// caller receives false rather than an exception.
        /// </summary>
        public static bool CreateContact(string Name, string FirstName, string LastName, string ExternalEmail, string OrginizationalUnit)
        {
            bool isOperationSuccessfull = false;
            PSCredential credential = null;
            try
            {
                if (EXCHANGE_USERNAME.Length > 0 && EXCHANGE_PASSWORD.Length > 0)
                {
                    SecureString secure = new SecureString();
                    foreach (char c in EXCHANGE_PASSWORD)
                    {
                        secure.AppendChar(c);
                    }
                    credential = new PSCredential(EXCHANGE_USERNAME, secure);
                }
                WSManConnectionInfo wsManConnectionInfo = new WSManConnectionInfo(new Uri("http://" + EXCHANGE_NAME + "/powershell"),
                    "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                   credential);

                if (wsManConnectionInfo != null)
                {
                    wsManConnectionInfo.AuthenticationMechanism = AuthenticationMechanism.Kerberos;
                    ExchangeServerHelper.LogSuccess("Connection information is successfully found:" + wsManConnectionInfo.ConnectionUri.ToString());
                }
                else
                {
                    throw new Exception("Unable to make the connection, please check username or password");

                }
                Runspace myRunSpace = RunspaceFactory.CreateRunspace(wsManConnectionInfo);
                PowerShell powershell = PowerShell.Create();
                PSCommand cmd = new PSCommand();

                // Turns the local part into a full address by appending a fixed domain; for an
                // argument "anna" the result is "anna@" followed by that domain. Because the
                // suffix is always appended, the IsNullOrEmpty checks on ExternalEmail below
                // always pass, even when an empty string was passed in.
                ExternalEmail = string.Format("{0}@corp.com",ExternalEmail);

                try
                {
                    // These assignments replace the objects created just above, so the ones used
                    // and disposed in this try block are the instances created here.
                    myRunSpace = RunspaceFactory.CreateRunspace(wsManConnectionInfo);
                    powershell = PowerShell.Create();
                    cmd = new PSCommand();
                    cmd.AddCommand("New-MailContact");
                    cmd.AddParameter("Name", Name);
                    cmd.AddParameter("Alias", Name);
                    // Optional fields are added only when non-empty, so the cmdlet receives no
                    // parameter at all rather than an empty value for them.
                    if (!string.IsNullOrEmpty(FirstName)) cmd.AddParameter("FirstName", FirstName);
                    if (!string.IsNullOrEmpty(LastName)) cmd.AddParameter("LastName", LastName);
                    if (!string.IsNullOrEmpty(FirstName)) cmd.AddParameter("DisplayName", FirstName);
                    if (!string.IsNullOrEmpty(OrginizationalUnit)) cmd.AddParameter("OrganizationalUnit", OrginizationalUnit);
                    if (!string.IsNullOrEmpty(ExternalEmail)) cmd.AddParameter("ExternalEmailAddress", ExternalEmail);
                    if (!string.IsNullOrEmpty(ExternalEmail))
                    {
                        cmd.AddParameter("PrimarySmtpAddress", ExternalEmail);
                    }
                    // Confirm set to false keeps the remote cmdlet from waiting for an interactive
                    // confirmation that cannot be given over this session.
                    cmd.AddParameter("Confirm", false);

                    // The runspace has to be opened and attached to the PowerShell instance before
                    // Invoke; invoking without an open runspace fails.
                    powershell.Commands = cmd;
                    //Opens Connection
                    myRunSpace.Open();
                    powershell.Runspace = myRunSpace;
                    // Invoke throws on a terminating error, which skips the success assignment and
                    // goes to the catch block; the returned objects themselves are not examined.
                    ICollection<PSObject> results = powershell.Invoke();
                    isOperationSuccessfull = true;
                }
                catch (Exception ex)
                {
                    isOperationSuccessfull = false;
                    ExchangeServerHelper.LogError(ex.ToString());
                    // Rethrowing wrapped in a new Exception sends control to the outer catch of
                    // this method, after the finally block below has disposed the runspace and
                    // PowerShell instance.
                    throw new Exception("Error executing script at Exchange Server: " + ex.ToString());
                }
                finally
                {
                    // Disposes both objects on every path through the inner try, and the success
                    // entry is logged only after disposal and only if Invoke completed.
                    myRunSpace.Dispose();
                    myRunSpace = null;
                    powershell.Dispose();
                    powershell = null;
                    if (isOperationSuccessfull) ExchangeServerHelper.LogSuccess("Successfully created Mail Contact");
                }

            }
            catch (Exception ex)
            {
                isOperationSuccessfull = false;
                // Also receives failures from building the connection info, so a false result can
                // mean either a connection-setup failure or a cmdlet failure; the event log holds
                // the details.
                ExchangeServerHelper.LogError(ex.ToString());
            }

            return isOperationSuccessfull;
        }

        /// <summary>
        /// Runs one of four contact operations selected by Choice ("Get", "Delete", "Update",
        /// "New") inside an elevated context; any other value does nothing and returns false. Each
        /// branch logs and rethrows its own failures, and the outer catch logs again and turns them
        /// into a false result, so the method itself does not throw. samabetsrum is used as the
        /// contact identity or alias, and externalemail is a local part completed with a fixed
        /// domain before the switch.
        /// </summary>
        public static bool WorkwithExchangeServer(string samabetsrum, string externalemail, string Choice)
        {
            bool isOperationSuccessfull = false;
            PSCredential credential = null;
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                try
                {
                    if (EXCHANGE_USERNAME.Length > 0 && EXCHANGE_PASSWORD.Length > 0)
                    {
                        SecureString secure = new SecureString();
                        foreach (char c in EXCHANGE_PASSWORD)
                        {
                            secure.AppendChar(c);
                        }

                        credential = new PSCredential(EXCHANGE_USERNAME, secure);
                    }
                    WSManConnectionInfo wsManConnectionInfo = new WSManConnectionInfo(new Uri("http://" + EXCHANGE_NAME + "/powershell"),
                        "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                       credential);

                    if (wsManConnectionInfo != null)
                    {
                        wsManConnectionInfo.AuthenticationMechanism = AuthenticationMechanism.Kerberos;
                    }
                    else
                    {
                        throw new Exception("Unable to make the connection, please check username or password");

                    }
                    // These three objects are used directly by the "Get", "Delete" and the first
                    // step of "Update"; later steps of "Update" and every attempt in "New" create
                    // their own fresh instances.
                    Runspace myRunSpace = RunspaceFactory.CreateRunspace(wsManConnectionInfo);
                    PowerShell powershell = PowerShell.Create();
                    PSCommand cmd = new PSCommand();

                    // The domain is appended once for all branches; "Get" compares against it,
                    // "Update" sets it as the new primary address, "New" sets it through
                    // Set-MailContact, and "Delete" ignores it.
                    externalemail = string.Format("{0}@mail.example", externalemail);

                    switch (Choice)
                    {
                        // Lists every mail contact in the configured OU and returns true only when
                        // one has a primary SMTP address equal to externalemail after prefix
                        // stripping and trimming. If the OU setting is missing,
                        // GetOrganizationalUnit throws inside this try and the method ends up
                        // returning false.
                        case "Get":
                            try
                            {
                                cmd.AddCommand("Get-MailContact");
                                cmd.AddParameter("OrganizationalUnit", ExchangeServerHelper.GetOrganizationalUnit());
                                powershell.Commands = cmd;
                                myRunSpace.Open();
                                powershell.Runspace = myRunSpace;
                                ICollection<PSObject> results = powershell.Invoke();

                                if (results != null)
                                {
                                    foreach (PSObject member in results)
                                    {
                                        //Check whether PrimarySMTPAddress property is null or not
                                        //Check whether the value of PrimarySMTPAddress is the same as external email
                                        //If the previous statement is true, then we have the object we are looking
                                        //for, hence set the value of isOperationSuccessfull to true
                                        //Else return false
                                        if (member.Properties["PrimarySmtpAddress"].Value != null)
                                        {
                                            string primarySmtpAddress = (string)member.Properties["PrimarySmtpAddress"].Value;
                                            // Values that carry a protocol prefix are reduced to
                                            // the part after the first colon, so a value of the
                                            // form "SMTP:abc" becomes "abc"; a value without a
                                            // colon is compared unchanged.
                                            if (primarySmtpAddress.Contains(":"))
                                            {
                                                char[] onlySmtpEmail = { ':' };
                                                string[] emailsplit = primarySmtpAddress.Split(onlySmtpEmail);
                                                primarySmtpAddress = emailsplit[1];
                                            }

                                            // CompareTo is case-sensitive, so two addresses that
                                            // differ only in letter case are not treated as a
                                            // match; the loop stops at the first match.
                                            if (primarySmtpAddress.Trim().CompareTo(externalemail.Trim()) == 0)
                                            {
                                                isOperationSuccessfull = true;
                                                break;
                                            }
                                            else
                                            {
                                                isOperationSuccessfull = false;
                                            }
                                        }

                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                isOperationSuccessfull = false;
                                ExchangeServerHelper.LogError(ex.ToString());
                                throw new Exception("Error executing script at Exchange Server: " + ex.ToString());
                            }
                            finally
                            {
                                myRunSpace.Dispose();
                                myRunSpace = null;
                                powershell.Dispose();
                                powershell = null;
                            }
                            break;
                        // Removes the contact whose identity is samabetsrum without a confirmation
                        // prompt; success means only that Invoke returned without throwing.
                        case "Delete":
                            cmd.AddCommand("Remove-MailContact");
                            cmd.AddParameter("Identity", samabetsrum);
                            cmd.AddParameter("Confirm", false);
                            powershell.Commands = cmd;
                            try
                            {
                                myRunSpace.Open();
                                powershell.Runspace = myRunSpace;
                                ICollection<PSObject> results = powershell.Invoke();
                                isOperationSuccessfull = true;
                            }
                            catch (Exception ex)
                            {
                                isOperationSuccessfull = false;
                                ExchangeServerHelper.LogError(ex.ToString());
                                throw new Exception("Error executing script at Exchange Server: " + ex.ToString());
                            }
                            finally
                            {
                                myRunSpace.Dispose();
                                myRunSpace = null;
                                powershell.Dispose();
                                powershell = null;
                            }

                            break;
                        // Replaces an existing contact in three steps, each in its own runspace:
                        // read its current fields, remove it, then create it again with
                        // samabetsrum as Name and Alias and the new primary address. A failure in
                        // any step is rethrown, which stops the later steps from running.
                        case "Update":
                            //First delete the old contact and then create a new contact with new name and same email address
                            //1.Part assign the values of old contact 1.Part
                            string primarysmtpaddress = null;
                            string externalemailaddress = null;
                            string firstname = null;
                            string lastname = null;
                            string displayname = null;
                            string organizationunit = null;
                            string alias = null;
                            try
                            {
                                cmd.AddCommand("Get-MailContact");
                                cmd.AddParameter("Identity", samabetsrum);
                                powershell.Commands = cmd;
                                myRunSpace.Open();
                                powershell.Runspace = myRunSpace;
                                ICollection<PSObject> results = powershell.Invoke();

                                if (results != null)
                                {
                                    // If the lookup returns several objects, each one overwrites
                                    // the captured fields, so the values of the last object are
                                    // the ones reused when the contact is recreated.
                                    foreach (PSObject member in results)
                                    {
                                        if (member.Properties["PrimarySmtpAddress"].Value != null)
                                        {
                                            primarysmtpaddress = (string)member.Properties["PrimarySmtpAddress"].Value;
                                            if (primarysmtpaddress.Contains(":"))
                                            {
                                                char[] onlySmtpEmail = { ':' };
                                                string[] emailsplit = primarysmtpaddress.Split(onlySmtpEmail);
                                                primarysmtpaddress = emailsplit[1];
                                            }

                                        }
                                        // The external address gets the same colon-prefix
                                        // stripping as the primary address, so the recreated
                                        // contact is given the bare address.
                                        if (member.Properties["ExternalEmailAddress"].Value != null)
                                        {
                                            externalemailaddress = (string)member.Properties["ExternalEmailAddress"].Value;
                                            if (externalemailaddress.Contains(":"))
                                            {
                                                char[] onlySmtpEmail = { ':' };
                                                string[] emailsplit = externalemailaddress.Split(onlySmtpEmail);
                                                externalemailaddress = emailsplit[1];
                                            }
                                        }
                                        if (member.Properties["Alias"].Value != null)
                                        {
                                            alias = (string)member.Properties["Alias"].Value;
                                        }
                                        if (member.Properties["DisplayName"].Value != null)
                                        {
                                            displayname = (string)member.Properties["DisplayName"].Value;
                                            // When the display name contains the fixed marker
                                            // text, lastname becomes the substring from the marker
                                            // to the end and firstname becomes the display name
                                            // with the marker removed; for a display name "Team X"
                                            // + marker, lastname is the marker and firstname is
                                            // "Team X". Without the marker, lastname stays null
                                            // and firstname is the whole display name.
                                            if (displayname.Contains("Inkomna e-brev")) lastname = displayname.Substring(displayname.IndexOf("Inkomna e-brev"));
                                            firstname = displayname.Replace("Inkomna e-brev", "");
                                        }
                                        if (member.Properties["OrganizationalUnit"].Value != null)
                                        {
                                            organizationunit = (string)member.Properties["OrganizationalUnit"].Value;
                                        }
                                        //Crucial field value assignement (Crucial field values should not be null assign values from MOSS datastore)
                                        primarysmtpaddress = samabetsrum;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                isOperationSuccessfull = false;
                                ExchangeServerHelper.LogError(ex.ToString());
                                throw new Exception("Error executing script at Exchange Server: " + ex.ToString());
                            }
                            finally
                            {
                                // The first runspace is disposed here, which is why the removal
                                // and creation steps below each create a new runspace from the
                                // same connection info.
                                myRunSpace.Dispose();
                                myRunSpace = null;
                                powershell.Dispose();
                                powershell = null;
                            }

                            //2.Part Remove the contact
                            try
                            {
                                // A fresh runspace, PowerShell instance and command are needed
                                // because the previous ones were disposed and nulled in the
                                // finally block above.
                                myRunSpace = RunspaceFactory.CreateRunspace(wsManConnectionInfo);
                                powershell = PowerShell.Create();
                                cmd = new PSCommand();
                                cmd.AddCommand("Remove-MailContact");
                                cmd.AddParameter("Identity", samabetsrum);
                                cmd.AddParameter("Confirm", false);
                                powershell.Commands = cmd;
                                myRunSpace.Open();
                                powershell.Runspace = myRunSpace;
                                ICollection<PSObject> results = powershell.Invoke();
                                // The flag is set to true after the removal and set again after
                                // the creation step; a failure in creation rethrows, so the
                                // method's overall result is false in that case.
                                isOperationSuccessfull = true;
                            }
                            catch (Exception ex)
                            {
                                isOperationSuccessfull = false;
                                ExchangeServerHelper.LogError(ex.ToString());
                                throw new Exception("Error executing script at Exchange Server: " + ex.ToString());
                            }
                            finally
                            {
                                myRunSpace.Dispose();
                                myRunSpace = null;
                                powershell.Dispose();
                                powershell = null;
                            }
                            //3.Part Create/new the contact with the required values
                            try
                            {
                                //Always use new instance of creating runspace
                                myRunSpace = RunspaceFactory.CreateRunspace(wsManConnectionInfo);
                                powershell = PowerShell.Create();
                                cmd = new PSCommand();

                                cmd.AddCommand("New-MailContact");
                                // The recreated contact always uses samabetsrum as Name and Alias,
                                // while the other fields come from the lookup and are added only
                                // when the lookup produced a non-empty value.
                                cmd.AddParameter("Name", samabetsrum);
                                cmd.AddParameter("Alias", samabetsrum);
                                if (!string.IsNullOrEmpty(firstname)) cmd.AddParameter("FirstName", firstname);
                                if (!string.IsNullOrEmpty(lastname)) cmd.AddParameter("LastName", lastname);
                                if (!string.IsNullOrEmpty(displayname)) cmd.AddParameter("DisplayName", displayname);
                                if (!string.IsNullOrEmpty(organizationunit)) cmd.AddParameter("OrganizationalUnit", organizationunit);
                                if (!string.IsNullOrEmpty(externalemailaddress)) cmd.AddParameter("ExternalEmailAddress", externalemailaddress);
                                if (!string.IsNullOrEmpty(externalemail))
                                {
                                    cmd.AddParameter("PrimarySmtpAddress", externalemail);
                                }
                                cmd.AddParameter("Confirm", false);
                                powershell.Commands = cmd;
                                myRunSpace.Open();
                                powershell.Runspace = myRunSpace;
                                ICollection<PSObject> results = powershell.Invoke();
                                isOperationSuccessfull = true;
                            }
                            catch (Exception ex)
                            {
                                isOperationSuccessfull = false;
                                ExchangeServerHelper.LogError(ex.ToString());
                                throw new Exception("Error executing script at Exchange Server: " + ex.ToString());
                            }
                            finally
                            {
                                myRunSpace.Dispose();
                                myRunSpace = null;
                                powershell.Dispose();
                                powershell = null;
                            }
                            break;
                        // Waits for a contact with alias samabetsrum to become visible, then gives
                        // it the new primary address with the address policy turned off. It polls
                        // up to three times with a 5-second pause before every attempt, including
                        // the first, so it waits at least 5 seconds and about 15 seconds at most.
                        // If the contact is never found, an exception is raised that the outer
                        // catch turns into false.
                        case "New":                        
                            //1.Wait for five sec create a maximum of three attempt if contact is not found throw an exception 
                            bool isContactFound = false;
                            int attempt = 0;
                            do
                            {
                                try
                                {
                                    // The pause comes before each query, giving the directory time
                                    // to show a contact that was created just before this call.
                                    Thread.Sleep(5000);
                                    cmd = new PSCommand();
                                    myRunSpace = RunspaceFactory.CreateRunspace(wsManConnectionInfo);
                                    powershell = PowerShell.Create();
                                    cmd.AddCommand("Get-MailContact");
                                    cmd.AddParameter("Identity", samabetsrum);
                                    powershell.Commands = cmd;
                                    myRunSpace.Open();
                                    powershell.Runspace = myRunSpace;
                                    ICollection<PSObject> results = powershell.Invoke();

                                    if (results != null)
                                    {
                                        foreach (PSObject member in results)
                                        {
                                            //Get the value of alias
                                            //compare the alias with the samabetsrum(which is unique for every new created contact)
                                            //If it's true set it to true isContact found
                                            if (member.Properties["Alias"].Value != null)
                                            {
                                                // A result counts only if its alias equals
                                                // samabetsrum exactly, using case-sensitive
                                                // CompareTo; other returned contacts are ignored.
                                                if (samabetsrum.CompareTo((string)member.Properties["Alias"].Value) == 0)
                                                {
                                                    isContactFound = true;
                                                }
                                            }
                                        }
                                    }
                                    // The counter advances only when the query completes; an
                                    // exception from the query is rethrown and ends the polling
                                    // straight away instead of counting as a failed attempt.
                                    attempt++;
                                }
                                catch (Exception ex)
                                {
                                    ExchangeServerHelper.LogError(ex.ToString());
                                    throw new Exception("Error executing script at Exchange Server: " + ex.ToString());
                                }
                                finally
                                {
                                    myRunSpace.Dispose();
                                    myRunSpace = null;
                                    powershell.Dispose();
                                    powershell = null;
                                }

                            } while ((!isContactFound) && (attempt < 3));
                            if (isContactFound)
                            {
                                //3.Part Edit Email address for the newly created contact
                                try
                                {
                                    myRunSpace = RunspaceFactory.CreateRunspace(wsManConnectionInfo);
                                    powershell = PowerShell.Create();
                                    cmd = new PSCommand();
                                    cmd.AddCommand("Set-MailContact");
                                    cmd.AddParameter("Identity", samabetsrum);
                                    // The address policy is turned off in the same call so that
                                    // the explicitly set PrimarySmtpAddress is kept rather than
                                    // being recalculated by the policy.
                                    cmd.AddParameter("EmailAddressPolicyEnabled", false);
                                    cmd.AddParameter("PrimarySmtpAddress", externalemail);
                                    cmd.AddParameter("Confirm", false);
                                    // Force together with Confirm false suppresses both the
                                    // confirmation prompt and any warning prompt from the cmdlet.
                                    cmd.AddParameter("Force", true);

                                    powershell.Commands = cmd;
                                    myRunSpace.Open();
                                    powershell.Runspace = myRunSpace;
                                    ICollection<PSObject> results = powershell.Invoke();
                                    isOperationSuccessfull = true;
                                }
                                catch (Exception ex)
                                {
                                    isOperationSuccessfull = false;
                                    ExchangeServerHelper.LogError(ex.ToString());
                                    throw new Exception("Error executing script at Exchange Server: " + ex.ToString());
                                }
                                finally
                                {
                                    myRunSpace.Dispose();
                                    myRunSpace = null;
                                    powershell.Dispose();
                                    powershell = null;
                                }
                            }
                            else if (!isContactFound)
                            {
                                // This exception is caught by the outer catch of this method, so
                                // the caller sees false and the message appears only in the event
                                // log.
                                throw new Exception("Unable to find newly created contact in Active Directory in 3 attempts");
                            }

                            break;
                        // An unrecognized Choice leaves isOperationSuccessfull false without
                        // contacting the server.
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    isOperationSuccessfull = false;
                    ExchangeServerHelper.LogError(ex.ToString());
                }
            });
            return isOperationSuccessfull;
        }

        /// <summary>
        /// Reports whether a distribution group exists whose primary SMTP address equals the given
        /// local part plus a fixed domain. Get-DistributionGroup is called with -Anr, which can
        /// return several loosely matching groups, so each is checked for an exact, case-sensitive
        /// address match. Unlike most methods here, a failure is not swallowed: IS_ERROR is set,
        /// the error is logged, and a wrapped exception propagates out to the caller.
        /// </summary>
        public static bool CheckIfDistributionListExist(string externalemail)
        {
            bool isPresent = false;
            IS_ERROR = false;
            PSCredential credential = null;
            Runspace runspace = null;
            Pipeline cmd = null;
            // The domain is appended before connecting, so callers pass only the local part; the
            // result of Format is what the -Anr search and the final comparison both use.
            externalemail = string.Format("{0}@mail.example", externalemail);

            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                try
                {
                    if (EXCHANGE_USERNAME.Length > 0 && EXCHANGE_PASSWORD.Length > 0)
                    {
                        SecureString secure = new SecureString();
                        foreach (char c in EXCHANGE_PASSWORD)
                        {
                            secure.AppendChar(c);
                        }

                        credential = new PSCredential(EXCHANGE_USERNAME, secure);
                    }
                    WSManConnectionInfo wsManConnectionInfo = new WSManConnectionInfo(new Uri("http://" + EXCHANGE_NAME + "/powershell"),
                        "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                       credential);

                    if (wsManConnectionInfo != null)
                    {
                        wsManConnectionInfo.AuthenticationMechanism = AuthenticationMechanism.Kerberos;
                    }
                    else
                    {
                        throw new Exception("Unable to make the connection, please check username or password");

                    }
                    
                    runspace = RunspaceFactory.CreateRunspace(wsManConnectionInfo);
                    // Unlike the PowerShell-object pattern used by WorkwithExchangeServer, this
                    // method opens the runspace first and runs the command through a Pipeline
                    // created from it.
                    runspace.Open();
                    Command command = new Command("Get-DistributionGroup");
                    command.Parameters.Add("Anr", externalemail);
                    cmd = runspace.CreatePipeline();
                    //Add commands
                    cmd.Commands.Add(command);
                    ICollection<PSObject> results = cmd.Invoke();
                    // The runspace is closed before the results are read; Invoke has already
                    // returned the full collection, so iterating it afterwards needs no open
                    // connection.
                    runspace.Close();
                    
                    if (results != null)
                    {
                        foreach (PSObject member in results)
                        {
                            if (member.Properties["PrimarySmtpAddress"].Value != null)
                            {
                                string primarySmtpAddress = (string)member.Properties["PrimarySmtpAddress"].Value;
                                // Strips an optional protocol prefix the same way the other
                                // lookups do, keeping only the text after the first colon.
                                if (primarySmtpAddress.Contains(":"))
                                {
                                    char[] onlySmtpEmail = { ':' };
                                    string[] emailsplit = primarySmtpAddress.Split(onlySmtpEmail);
                                    primarySmtpAddress = emailsplit[1];
                                }

                                if (primarySmtpAddress.Trim().CompareTo(externalemail.Trim()) == 0)
                                {
                                    isPresent = true;
                                    break;
                                }
                                else
                                {
                                    isPresent = false;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    IS_ERROR = true;
                    ExchangeServerHelper.LogError(ex.ToString());
                    // This throw leaves the elevated delegate and the method, after the finally
                    // block runs, so callers must be ready to catch it.
                    throw new Exception("Unable to connect to the Server: " + ex.ToString());
                }
                finally
                {
                    runspace.Dispose();
                    runspace = null;
                    cmd.Dispose();
                }
            });
            return isPresent;
        }

        /// <summary>
        /// Creates a distribution group for the given local part, waits for the mail contact
        /// samabetsrum to appear, adds it as a member, then resets that contact's primary address
        /// to its own external address. For externalemail "proj" the group is named "§proj",
        /// aliased "DLproj", has SAMAccountName "proj" and primary address "proj@" plus the fixed
        /// domain. An empty externalemail returns true at once without contacting the server.
        /// Failures are logged and returned as false.
        /// </summary>
        public static bool CreateDLandMembers(string samabetsrum, string externalemail)
        {
            bool isOperationSuccessfull = false;
            if (!(string.IsNullOrEmpty(externalemail)))
            {
                PSCredential credential = null;
                Runspace runspace = null;
                Command command = null;
                Pipeline cmd = null;
                // Declared outside the delegate and captured by it, so the count persists across
                // the polling loop below.
                int attempt = 0;
                // Receives the contact's external address during polling and is reused later as
                // the primary address set on that contact.
                string primarysmtpaddress = null;
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    try
                    {
                        if (EXCHANGE_USERNAME.Length > 0 && EXCHANGE_PASSWORD.Length > 0)
                        {
                            SecureString secure = new SecureString();
                            foreach (char c in EXCHANGE_PASSWORD)
                            {
                                secure.AppendChar(c);
                            }

                            credential = new PSCredential(EXCHANGE_USERNAME, secure);
                        }
                        WSManConnectionInfo wsManConnectionInfo = new WSManConnectionInfo(new Uri("http://" + EXCHANGE_NAME + "/powershell"),
                            "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                           credential);

                        if (wsManConnectionInfo != null)
                        {
                            wsManConnectionInfo.AuthenticationMechanism = AuthenticationMechanism.Kerberos;
                        }
                        else
                        {
                            throw new Exception("Unable to make the connection, please check username or password");

                        }
                        //Step 1: Create a DL identity
                        try
                        {
                            ICollection<PSObject> results = null;
                            runspace = RunspaceFactory.CreateRunspace(wsManConnectionInfo);
                            runspace.Open();
                            command = new Command("New-DistributionGroup");
                            if (!string.IsNullOrEmpty(externalemail))
                            {
                                // The "DL" prefix on the alias is what the later
                                // Set-DistributionGroup calls and the Remove-DistributionGroup
                                // calls in the other methods use as the group identity.
                                command.Parameters.Add("Name", "§" + externalemail);
                                command.Parameters.Add("Alias", "DL" + externalemail);
                                command.Parameters.Add("Notes", "MOSS: Mail till samarbetsrum");
                                // GetOrganizationalUnit throws when the setting is missing, which
                                // lands in the catch below and makes the method return false
                                // before any group is created.
                                command.Parameters.Add("OrganizationalUnit", ExchangeServerHelper.GetOrganizationalUnit());
                                command.Parameters.Add("SAMAccountName", externalemail);

                            }

                            // GetOrganizationalUnit is read a second time for this log entry; the
                            // setting is the same, so the logged OU matches the one passed to the
                            // cmdlet.
                            ExchangeServerHelper.LogSuccess("the command is :" + command.CommandText + "with Name" + externalemail+ "and OrganizationalUnit"+ExchangeServerHelper.GetOrganizationalUnit() );

                            //Reset the variable with new instance of pipeline class
                            cmd = runspace.CreatePipeline();

                            //Add commands
                            cmd.Commands.Add(command);
                            //execute the command anytime cmd.ivoke method is called
                            results = cmd.Invoke();

                            //Step 2: Modify the primary smtp address 
                            //get to new instance of the pipeline
                            cmd = runspace.CreatePipeline();
                            //clean the variable for resuse
                            results = null;
                            // A fresh pipeline precedes each command because a Pipeline object can
                            // be invoked only once; the same runspace stays open for every step.
                            command = new Command("Set-DistributionGroup");
                            command.Parameters.Add("Identity", "DL" + externalemail);
                            // The group's address policy is disabled in the same call that sets
                            // PrimarySmtpAddress, so the explicit address is kept.
                            command.Parameters.Add("EmailAddressPolicyEnabled", false);
                            command.Parameters.Add("PrimarySmtpAddress", string.Format("{0}@mail.example", externalemail));
                            cmd.Commands.Add(command);
                            results = cmd.Invoke();

                            //Step 3: Accept Emails from anyone
                            //get to new instance of the pipeline
                            cmd = runspace.CreatePipeline();
                            //clean the variable for resuse
                            results = null;
                            command = new Command("Set-DistributionGroup");
                            command.Parameters.Add("Identity", "DL" + externalemail);
                            // Turning off sender authentication lets messages from senders outside
                            // the organization reach the group.
                            command.Parameters.Add("RequireSenderAuthenticationEnabled", false);
                            cmd.Commands.Add(command);
                            results = cmd.Invoke();

                            //Find the newly created contact
                            bool isContactFound = false;
                            //Wait for 5 second and try again till maximum of 5 attempts
                            do
                            {
                                // No pause before the first query; the condition below allows
                                // attempt values 0 through 5, so there are up to six queries with
                                // up to five 5-second waits, about 25 seconds at most.
                                if (attempt >= 1) Thread.Sleep(5000);
                                cmd = runspace.CreatePipeline();
                                results = null;
                                command = new Command("Get-MailContact");
                                command.Parameters.Add("Identity", samabetsrum);
                                cmd.Commands.Add(command);
                                results = cmd.Invoke();

                                if (results != null)
                                {
                                    if (results.Count > 0)
                                    {
                                        foreach (PSObject member in results)
                                        {
                                            // Every returned contact overwrites this value, so
                                            // with several results the last contact's address is
                                            // the one used later; the colon prefix is stripped as
                                            // in the other lookups.
                                            primarysmtpaddress = member.Properties["ExternalEmailAddress"].Value.ToString();

                                            if (primarysmtpaddress.Contains(":"))
                                            {
                                                char[] onlySmtpEmail = { ':' };
                                                string[] emailsplit = primarysmtpaddress.Split(onlySmtpEmail);
                                                primarysmtpaddress = emailsplit[1];
                                            }

                                            // Any non-empty result counts as found; unlike the
                                            // "New" branch of WorkwithExchangeServer, the alias is
                                            // not compared.
                                            isContactFound = true;

                                            ExchangeServerHelper.LogSuccess("Contact found with Name" + member.Properties["Alias"].Value.ToString() + "andEmail" + member.Properties["ExternalEmailAddress"].Value.ToString()); 
                                        }
                                    }
                                    else
                                    {
                                        // Logged before the counter is incremented, so the first
                                        // miss is reported as attempt #0.
                                        ExchangeServerHelper.LogWarning("Contact not found in attempt #" + attempt);
                                    }
                                }

                                attempt++;
                            } while ((!isContactFound) && (attempt <= 5));

                            if (isContactFound)
                            {
                                //Add Contact as a member
                                cmd = runspace.CreatePipeline();
                                results = null;
                                command = new Command("Add-DistributionGroupMember");
                                // The group is identified here by the bare local part given as its
                                // SAMAccountName at creation, not by the "DL" alias used by the
                                // Set-DistributionGroup calls above.
                                command.Parameters.Add("Identity", externalemail);
                                command.Parameters.Add("Member", samabetsrum);
                                cmd.Commands.Add(command);
                                results = cmd.Invoke();

                                //Changing the primarysmtpaddress of contact to block the delivery of eemail to that 
                                //contact
                                if (!string.IsNullOrEmpty(primarysmtpaddress))
                                {
                                    //Step 1: Set the Email address to off for the contact found
                                    //Get to new instance of the pipeline
                                    cmd = runspace.CreatePipeline();
                                    //clean the variable for resuse
                                    results = null;
                                    command = new Command("Set-MailContact");
                                    command.Parameters.Add("Identity", samabetsrum);
                                    command.Parameters.Add("EmailAddressPolicyEnabled", false);
                                    // The contact's primary address is set to the external address
                                    // found during polling, with the address policy disabled in
                                    // the same call so the value is kept.
                                    command.Parameters.Add("PrimarySmtpAddress", primarysmtpaddress);
                                    command.Parameters.Add("Confirm", false);
                                    command.Parameters.Add("Force", true);
                                    cmd.Commands.Add(command);
                                    results = cmd.Invoke();

                                    //Step 2: Update Recipient
                                    cmd = runspace.CreatePipeline();
                                    results = null;
                                    // Update-Recipient is run after Set-MailContact so that the
                                    // recipient's address properties are recalculated with the new
                                    // setting.
                                    command = new Command("Update-Recipient");
                                    command.Parameters.Add("Identity", samabetsrum);
                                    command.Parameters.Add("Confirm", false);
                                    cmd.Commands.Add(command);
                                    results = cmd.Invoke();
                                }
                                ExchangeServerHelper.LogSuccess("Contact added to the DL");
                                // Success requires that the contact was found; if polling gives
                                // up, the group still exists but the method logs an error and
                                // returns false.
                                isOperationSuccessfull = true;
                            }
                            else ExchangeServerHelper.LogError("Contact not added to the DL");
                            // The runspace is closed only on the normal path; the finally block
                            // disposes it on every path.
                            runspace.Close();
                        }

                        catch (Exception ex)
                        {
                            ExchangeServerHelper.LogError(ex.ToString());
                            isOperationSuccessfull = false;
                        }
                        finally
                        {
                            runspace.Dispose();
                            runspace = null;
                            cmd.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        isOperationSuccessfull = false;
                        ExchangeServerHelper.LogError(ex.ToString());
                    }
                });
            } else
            {
                // An empty external address counts as nothing to do and is reported as success,
                // which UpdateDLandMembers relies on when only a contact identity is given.
                isOperationSuccessfull = true;
            }
            return isOperationSuccessfull;
        }

        /// <summary>
        /// Replaces the group for a contact whose external address may have changed. When
        /// oldexternalemail is set, the group "DL" + old value is removed; when only externalemail
        /// is set, nothing is removed. Either way, success then hands off to CreateDLandMembers,
        /// whose result becomes the return value. With both addresses empty the flag stays false
        /// and nothing is changed; for old "a" and new "b", group "DLa" is removed and a group for
        /// "b" is created with the contact added.
        /// </summary>
        public static bool UpdateDLandMembers(string samabetsrum, string externalemail, string oldexternalemail)
        {
            bool isOperationSuccessfull = false;
            PSCredential credential = null;
            Runspace runspace = null;
            Command command = null;
            Pipeline cmd = null;
            ICollection<PSObject> results = null;
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                try
                {
                    //Find out which one is NULL
                    //Update the corresponding entity
                    //If both are NULL, do nothing
                    if (EXCHANGE_USERNAME.Length > 0 && EXCHANGE_PASSWORD.Length > 0)
                    {
                        SecureString secure = new SecureString();
                        foreach (char c in EXCHANGE_PASSWORD)
                        {
                            secure.AppendChar(c);
                        }
                        credential = new PSCredential(EXCHANGE_USERNAME, secure);
                    }
                    WSManConnectionInfo wsManConnectionInfo = new WSManConnectionInfo(new Uri("http://" + EXCHANGE_NAME + "/powershell"),
                        "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                       credential);

                    if (wsManConnectionInfo != null)
                    {
                        wsManConnectionInfo.AuthenticationMechanism = AuthenticationMechanism.Kerberos;
                    }
                    else
                    {
                        throw new Exception("Unable to make the connection, please check username or password");

                    }
                    try
                    {
                        runspace = RunspaceFactory.CreateRunspace(wsManConnectionInfo);
                        runspace.Open();
                        results = null;

                        // The pipeline is created before branching so that the finally block has a
                        // pipeline to dispose even when no command is run.
                        cmd = runspace.CreatePipeline();

                        if (!string.IsNullOrEmpty(oldexternalemail))
                        {
                            command = new Command("Remove-DistributionGroup");
                            command.Parameters.Add("Identity", "DL" + oldexternalemail);
                            command.Parameters.Add("Confirm", false);
                            cmd.Commands.Add(command);
                            results = cmd.Invoke();
                            isOperationSuccessfull = true;
                            // Only the removal path closes the runspace explicitly; the finally
                            // block disposes it in both cases.
                            runspace.Close();
                        }
                        //Create a new distribution group, if new external email is not NULL, old external email doesn't exist in case
                        else if (string.IsNullOrEmpty(oldexternalemail) && !string.IsNullOrEmpty(externalemail))
                        {
                            // No group is removed here; marking success lets the finally block go
                            // on to create the new group.
                            isOperationSuccessfull = true;       
                        }
                    }
                    catch (Exception ex)
                    {
                        ExchangeServerHelper.LogError(ex.ToString());
                        isOperationSuccessfull = false;
                    }
                    finally
                    {
                        runspace.Dispose();
                        runspace = null;
                        cmd.Dispose();
                        cmd = null;
                        // The follow-up call runs after this runspace has been disposed, and
                        // CreateDLandMembers opens its own elevated context and connection. When
                        // externalemail is empty but samabetsrum is set, that call returns true
                        // without creating anything, so removing the old group alone counts as
                        // success.
                        if (isOperationSuccessfull)
                        {
                            if ((!(string.IsNullOrEmpty(samabetsrum)))
                                || (!(string.IsNullOrEmpty(externalemail))))
                            {
                                isOperationSuccessfull = ExchangeServerHelper.CreateDLandMembers(samabetsrum, externalemail);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    isOperationSuccessfull = false;
                    ExchangeServerHelper.LogError(ex.ToString());
                }
            });
            return isOperationSuccessfull;
        }

        /// <summary>
        /// Removes the group "DL" + externalemail and then the mail contact samabetsrum, each only
        /// when its argument is non-empty, in one runspace. With both arguments empty it still
        /// opens and closes a runspace and returns true. If removing the group throws, the contact
        /// removal is skipped and the method returns false.
        /// </summary>
        public static bool DeleteDLandMembers(string samabetsrum, string externalemail)
        {
            bool isOperationSuccessfull = false;
            PSCredential credential = null;
            Runspace runspace = null;
            Command command = null;
            Pipeline cmd = null;
            ICollection<PSObject> results = null;

            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                try
                {
                    if (EXCHANGE_USERNAME.Length > 0 && EXCHANGE_PASSWORD.Length > 0)
                    {
                        SecureString secure = new SecureString();
                        foreach (char c in EXCHANGE_PASSWORD)
                        {
                            secure.AppendChar(c);
                        }
                        credential = new PSCredential(EXCHANGE_USERNAME, secure);
                    }
                    WSManConnectionInfo wsManConnectionInfo = new WSManConnectionInfo(new Uri("http://" + EXCHANGE_NAME + "/powershell"),
                        "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                       credential);

                    if (wsManConnectionInfo != null)
                    {
                        wsManConnectionInfo.AuthenticationMechanism = AuthenticationMechanism.Kerberos;
                    }
                    else
                    {
                        throw new Exception("Unable to make the connection, please check username or password");

                    }
                    //Step 3: Delete the DL
                    try
                    {
                        runspace = RunspaceFactory.CreateRunspace(wsManConnectionInfo);
                        runspace.Open();

                        if (!string.IsNullOrEmpty(externalemail))
                        {
                            results = null;
                            command = new Command("Remove-DistributionGroup");
                            if (!string.IsNullOrEmpty(externalemail))
                            {
                                command.Parameters.Add("Identity", "DL" + externalemail);
                                command.Parameters.Add("Confirm", false);
                            }
                            cmd = runspace.CreatePipeline();
                            cmd.Commands.Add(command);
                            // The group is removed before the contact, the reverse of the order
                            // used by DeleteDLContactForManualLists.
                            results = cmd.Invoke();
                        }
                        //Step 4: Remove the mail contact
                        if (!string.IsNullOrEmpty(samabetsrum))
                        {
                            cmd = runspace.CreatePipeline();
                            results = null;
                            command = new Command("Remove-MailContact");
                            command.Parameters.Add("Identity", samabetsrum);
                            command.Parameters.Add("Confirm", false);
                            cmd.Commands.Add(command);
                            results = cmd.Invoke();
                        }
                        runspace.Close();
                        // Success is set only after both optional removals and the close have
                        // completed without an exception.
                        isOperationSuccessfull = true;
                    }
                    catch (Exception ex)
                    {
                        ExchangeServerHelper.LogError(ex.ToString());
                        isOperationSuccessfull = false;
                    }
                    finally
                    {
                        runspace.Dispose();
                        runspace = null;
                        cmd.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    isOperationSuccessfull = false;
                    ExchangeServerHelper.LogError(ex.ToString());
                }
            });
            return isOperationSuccessfull;
        }

        /// <summary>
        /// Removes the mail contact identityDL and then the group "DL" + identityDL, using one
        /// value for both identities. An empty identityDL runs no cmdlet and still returns true. If
        /// the contact removal throws, the group removal is not attempted and the method returns
        /// false.
        /// </summary>
        public static bool DeleteDLContactForManualLists(string identityDL)
        {
            bool isOperationSuccessfull = false;
            PSCredential credential = null;
            Runspace runspace = null;
            Command command = null;
            Pipeline cmd = null;
            ICollection<PSObject> results = null;

            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                try
                {
                    if (EXCHANGE_USERNAME.Length > 0 && EXCHANGE_PASSWORD.Length > 0)
                    {
                        SecureString secure = new SecureString();
                        foreach (char c in EXCHANGE_PASSWORD)
                        {
                            secure.AppendChar(c);
                        }
                        credential = new PSCredential(EXCHANGE_USERNAME, secure);
                    }
                    WSManConnectionInfo wsManConnectionInfo = new WSManConnectionInfo(new Uri("http://" + EXCHANGE_NAME + "/powershell"),
                        "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                       credential);

                    if (wsManConnectionInfo != null)
                    {
                        wsManConnectionInfo.AuthenticationMechanism = AuthenticationMechanism.Kerberos;
                    }
                    else
                    {
                        throw new Exception("Unable to make the connection, please check username or password");

                    }
                    try
                    {
                        runspace = RunspaceFactory.CreateRunspace(wsManConnectionInfo);
                        runspace.Open();

                        cmd = runspace.CreatePipeline();

                        if (!string.IsNullOrEmpty(identityDL))
                        {
                            results = null;

                            command = new Command("Remove-MailContact");
                            command.Parameters.Add("Identity", identityDL);
                            command.Parameters.Add("Confirm", false);
                            cmd.Commands.Add(command);
                            results = cmd.Invoke();

                            //Step3: Remove the Distribution group

                            results = null;
                            // A new pipeline is needed because the first one has already been
                            // invoked and a Pipeline can be invoked only once.
                            cmd = runspace.CreatePipeline();
                            results = null;
                            command = new Command("Remove-DistributionGroup");
                            command.Parameters.Add("Identity", "DL" + identityDL);
                            command.Parameters.Add("Confirm", false);
                            cmd.Commands.Add(command);
                            results = cmd.Invoke();
                        }
                        runspace.Close();
                        isOperationSuccessfull = true;
                    }
                    catch (Exception ex)
                    {
                        ExchangeServerHelper.LogError(ex.ToString());
                        isOperationSuccessfull = false;
                    }
                    finally
                    {
                        runspace.Dispose();
                        runspace = null;
                        cmd.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    isOperationSuccessfull = false;
                    ExchangeServerHelper.LogError(ex.ToString());
                }
            });
            return isOperationSuccessfull;
        }

        /// <summary>
        /// Normalizes a name for use in identifiers: lowercases it with the current culture, trims
        /// it, then replaces ä and å with a and ö with o. Lowercasing first means uppercase Å, Ä
        /// and Ö are also mapped; for " Åsa Öberg " the result is "asa oberg". Other non-ASCII
        /// letters are left as they are, and a null value throws.
        /// </summary>
        public static string filterSwedishCharacters(string value)
        {
            value = value.ToLower().Trim();
            // The Contains checks only skip Replace calls that would change nothing; the result is
            // the same without them.
            if (value.Contains("ä"))
            {
                value = value.Replace('ä', 'a');
            }
            if (value.Contains("å"))
            {
                value = value.Replace('å', 'a');
            }
            if (value.Contains("ö"))
            {
                value = value.Replace('ö', 'o');
            }
            return value;
        }

        /// <summary>
        /// Reports whether any mail contact in the configured OU has a primary SMTP address equal
        /// to externalemail after prefix stripping and trimming. Unlike
        /// CheckIfDistributionListExist, no domain is appended, so the caller must pass a full
        /// address. Failures set IS_ERROR, are logged, and propagate to the caller as a wrapped
        /// exception.
        /// </summary>
        public static bool CheckIfContactEmailIsPresent(string externalemail)
        {
            bool isPresent = false;
            IS_ERROR = false;
            PSCredential credential = null;
            Runspace runspace = null;
            PowerShell powershell = null;

            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                try
                {
                    if (EXCHANGE_USERNAME.Length > 0 && EXCHANGE_PASSWORD.Length > 0)
                    {
                        SecureString secure = new SecureString();
                        foreach (char c in EXCHANGE_PASSWORD)
                        {
                            secure.AppendChar(c);
                        }

                        credential = new PSCredential(EXCHANGE_USERNAME, secure);
                    }
                    WSManConnectionInfo wsManConnectionInfo = new WSManConnectionInfo(new Uri("http://" + EXCHANGE_NAME + "/powershell"),
                        "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                       credential);

                    if (wsManConnectionInfo != null)
                    {
                        wsManConnectionInfo.AuthenticationMechanism = AuthenticationMechanism.Kerberos;
                    }
                    else
                    {
                        throw new Exception("Unable to make the connection, please check username or password");

                    }

                    runspace = RunspaceFactory.CreateRunspace(wsManConnectionInfo);
                    runspace.Open();

                    Command command = new Command("Get-MailContact");
                    // GetOrganizationalUnit throws when the setting is missing, which here becomes
                    // IS_ERROR plus a thrown "Unable to connect" exception even though the server
                    // was never contacted.
                    command.Parameters.Add("OrganizationalUnit", ExchangeServerHelper.GetOrganizationalUnit());
                    Pipeline cmd = runspace.CreatePipeline();
                    //Add commands
                    cmd.Commands.Add(command);
                    ICollection<PSObject> results = cmd.Invoke();
                    runspace.Close();

                    if (results != null)
                    {
                        foreach (PSObject member in results)
                        {
                            if (member.Properties["PrimarySmtpAddress"].Value != null)
                            {
                                string primarySmtpAddress = (string)member.Properties["PrimarySmtpAddress"].Value;
                                if (primarySmtpAddress.Contains(":"))
                                {
                                    char[] onlySmtpEmail = { ':' };
                                    string[] emailsplit = primarySmtpAddress.Split(onlySmtpEmail);
                                    primarySmtpAddress = emailsplit[1];
                                }

                                // The comparison is case-sensitive, and the loop stops at the
                                // first matching contact.
                                if (primarySmtpAddress.Trim().CompareTo(externalemail.Trim()) == 0)
                                {
                                    isPresent = true;
                                    break;
                                }
                                else
                                {
                                    isPresent = false;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    IS_ERROR = true;
                    ExchangeServerHelper.LogError(ex.ToString());
                    throw new Exception("Unable to connect to the Server: " + ex.ToString());

                }
                finally
                {
                    runspace.Dispose();
                    runspace = null;
                    if (powershell != null)
                    {
                        powershell.Dispose();
                    }
                    powershell = null;
                }
            });
            return isPresent;
        }
        /// <summary>
        /// Writes a Warning entry to the Application log under the fixed source, registering the
        /// source first if it does not exist. Registering a source needs administrative rights; if
        /// that or the write fails, the exception is swallowed, so logging never interrupts the
        /// caller. The entry text is msg itself.
        /// </summary>
        internal static void LogWarning(string msg)
        {
            try
            {
                if (!EventLog.SourceExists(EVENT_LOG_SOURCE_NAME))
                {
                    EventLog.CreateEventSource(EVENT_LOG_SOURCE_NAME, strLogType);
                }
                if (EventLog.SourceExists(EVENT_LOG_SOURCE_NAME))
                {
                    EventLog applicationLog = new EventLog(strLogType);
                    applicationLog.Source = EVENT_LOG_SOURCE_NAME;

                    System.Text.StringBuilder logMessage = new System.Text.StringBuilder(100);
                    logMessage.Append("Samabetsrum : ");
                    logMessage.Append("\r\n");
                    logMessage.Append(msg);
                    applicationLog.WriteEntry(msg, EventLogEntryType.Warning, 0);
                }
            }
            catch
            {
                //do nothing
            }
        }

        /// <summary>
        /// Writes an Error entry whose text is a fixed prefix, a line break, then the given text;
        /// used by every catch block in this class. Any failure to register the source or write the
        /// entry is swallowed.
        /// </summary>
        internal static void LogError(string error)
        {
            try
            {
                if (!EventLog.SourceExists(EVENT_LOG_SOURCE_NAME))
                {
                    EventLog.CreateEventSource(EVENT_LOG_SOURCE_NAME, strLogType);
                }
                // Checked again after the create attempt so that an entry is written only when the
                // source actually exists.
                if (EventLog.SourceExists(EVENT_LOG_SOURCE_NAME))
                {
                    EventLog applicationLog = new EventLog(strLogType);
                    applicationLog.Source = EVENT_LOG_SOURCE_NAME;

                    System.Text.StringBuilder logMessage = new System.Text.StringBuilder(100);
                    logMessage.Append("Samabetsrum: ");
                    logMessage.Append("\r\n");
                    logMessage.Append(error);

                    // Event id 0 is used for every entry, so entries can be told apart only by
                    // type and text.
                    applicationLog.WriteEntry(logMessage.ToString(), EventLogEntryType.Error, 0);
                }
            }
            catch
            {
                //do nothing
            }
        }

        /// <summary>
        /// Writes an Information entry with the same prefix layout as LogError; used to record
        /// connection details, issued commands and completed steps. Failures are swallowed like in
        /// the other two Log methods.
        /// </summary>
        internal static void LogSuccess(string information)
        {
            try
            {
                if (!EventLog.SourceExists(EVENT_LOG_SOURCE_NAME))
                {
                    EventLog.CreateEventSource(EVENT_LOG_SOURCE_NAME, strLogType);
                }
                if (EventLog.SourceExists(EVENT_LOG_SOURCE_NAME))
                {
                    EventLog applicationLog = new EventLog(strLogType);
                    applicationLog.Source = EVENT_LOG_SOURCE_NAME;

                    System.Text.StringBuilder logMessage = new System.Text.StringBuilder(100);
                    logMessage.Append("Samabetsrum: ");
                    logMessage.Append("\r\n");
                    logMessage.Append(information);

                    applicationLog.WriteEntry(logMessage.ToString(), EventLogEntryType.Information, 0);
                }
            }
            catch
            {
                //do nothing
            }
        }
    }
}
