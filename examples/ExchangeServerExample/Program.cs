/*
 * Runs one room name and mail name through ExchangeServerHelper in a fixed order and prints each
 * call's return value after the method's name: ConnectWithExchangeServer first, then
 * CreateContact, then WorkwithExchangeServer with "New" and then "Get", and last the
 * contact-address check and the create, check and delete calls for the list.
 */
using System;
using ExchangeServerWebPart;

namespace ExchangeServerExample
{
    //Walks one collaboration room through ExchangeServerHelper as the SharePoint site does
    //Usage: ExchangeServerExample <room name> <mail name>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Fewer than two arguments throw IndexOutOfRangeException before any helper method is
            // called.
            string samabetsrum = args[0];
            string externalemail = args[1];
            string organizationalUnit = ExchangeServerHelper.GetOrganizationalUnit();

            Console.WriteLine("ConnectWithExchangeServer: " + ExchangeServerHelper.ConnectWithExchangeServer());
            Console.WriteLine("CreateContact: " + ExchangeServerHelper.CreateContact(samabetsrum, samabetsrum + " Inkomna e-brev", "Inkomna e-brev", externalemail, organizationalUnit));
            Console.WriteLine("WorkwithExchangeServer New: " + ExchangeServerHelper.WorkwithExchangeServer(samabetsrum, externalemail, "New"));
            Console.WriteLine("WorkwithExchangeServer Get: " + ExchangeServerHelper.WorkwithExchangeServer(samabetsrum, externalemail, "Get"));
            // This lookup gets the mail name with "@mail.example" appended, while every other call
            // here gets the bare mail name.
            Console.WriteLine("CheckIfContactEmailIsPresent: " + ExchangeServerHelper.CheckIfContactEmailIsPresent(externalemail + "@mail.example"));
            Console.WriteLine("CreateDLandMembers: " + ExchangeServerHelper.CreateDLandMembers(samabetsrum, externalemail));
            Console.WriteLine("CheckIfDistributionListExist: " + ExchangeServerHelper.CheckIfDistributionListExist(externalemail));
            Console.WriteLine("DeleteDLandMembers: " + ExchangeServerHelper.DeleteDLandMembers(samabetsrum, externalemail));
        }
    }
}
