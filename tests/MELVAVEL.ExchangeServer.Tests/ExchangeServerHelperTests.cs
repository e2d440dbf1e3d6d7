/*
 * Exercises ExchangeServerHelper's static methods from start to finish. A room gets a contact
 * through CreateContact, and WorkwithExchangeServer then reads, readdresses, remakes or deletes
 * that contact according to an action string. The DL methods build, rename and remove the room's
 * group on top of that contact. Contacts and groups persist between tests, so each test uses its
 * own room and mail names and checks its results through CheckIfContactEmailIsPresent and
 * CheckIfDistributionListExist. The organizational unit comes from a setting in the app
 * configuration, read whole or split at its comma.
 */
using System;
using ExchangeServerWebPart;
using Xunit;

//The Exchange stand-in and ExchangeServerHelper's state are shared by the whole run
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELVAVEL.ExchangeServer.Tests
{
    public class ExchangeServerHelperTests
    {
        /// <summary>
        /// Must match the test configuration's setting exactly; GetOrganizationalUnits is expected
        /// to split it at the comma into the two paths.
        /// </summary>
        private const string OU = "example.local/Samarbetsrum,example.local/Projektrum";

        //A room's contact as the site creates it: <mail>@corp.com, display name "<room> Inkomna e-brev"
        private static bool CreateRoomContact(string samabetsrum, string mail)
        {
            // The third argument is the same for every room contact, and GetOrganizationalUnit
            // supplies the unit, so every test using this helper also depends on the setting being
            // present.
            return ExchangeServerHelper.CreateContact(samabetsrum, samabetsrum + " Inkomna e-brev", "Inkomna e-brev", mail, ExchangeServerHelper.GetOrganizationalUnit());
        }

        /// <summary>
        /// Static so it can be passed as DoCallBack's delegate and run inside the other domain
        /// without the test instance having to cross into it.
        /// </summary>
        private static void GetOrganizationalUnitOnly()
        {
            ExchangeServerHelper.GetOrganizationalUnit();
        }

        [Fact]
        public void GetOrganizationalUnit_ReadsTheSettingWhole_AndGetOrganizationalUnitsSplitsIt()
        {
            Assert.Equal(OU, ExchangeServerHelper.GetOrganizationalUnit());
            Assert.Equal(new[] { "example.local/Samarbetsrum", "example.local/Projektrum" }, ExchangeServerHelper.GetOrganizationalUnits());
        }

        [Fact]
        public void GetOrganizationalUnit_ThrowsWithoutTheSetting()
        {
            //Mono caches the app settings, so the setting is cleared by reading a configuration without it
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = "missing.config" };
            // The new domain shares the base directory, so it loads the same assemblies, but it
            // reads missing.config and so has no setting; this domain's cached settings are left
            // as they are.
            AppDomain withoutSetting = AppDomain.CreateDomain("Without OU_for_contact_creation", null, setup);
            try
            {
                // Assert.Throws matches the exact type, so the helper must throw a plain
                // Exception, which is carried back across the domain boundary with its message.
                Exception ex = Assert.Throws<Exception>(() => withoutSetting.DoCallBack(GetOrganizationalUnitOnly));
                Assert.Equal("No organizational Unit found", ex.Message);
            }
            finally
            {
                // Unloaded in finally so a failed assertion does not leave the extra domain loaded
                // for the rest of the run.
                AppDomain.Unload(withoutSetting);
            }
        }

        [Fact]
        public void ConnectWithExchangeServer_FindsTheConnection()
        {
            Assert.True(ExchangeServerHelper.ConnectWithExchangeServer());
        }

        [Fact]
        public void CreateContact_MakesTheContactOnce()
        {
            Assert.True(CreateRoomContact("Rum Kontakt", "rumkontakt"));
            Assert.True(ExchangeServerHelper.CheckIfContactEmailIsPresent("rumkontakt@corp.com"));
            // The second call reuses the room name with a new mail name and is refused, so a room
            // can have only one contact whatever its address.
            Assert.False(CreateRoomContact("Rum Kontakt", "rumkontakt2"));
        }

        [Fact]
        public void CheckIfContactEmailIsPresent_FalseForAnAddressNotThere()
        {
            Assert.False(ExchangeServerHelper.CheckIfContactEmailIsPresent("ingen@corp.com"));
        }

        [Fact]
        public void WorkwithExchangeServer_New_GivesTheContactItsAddress()
        {
            CreateRoomContact("Rum Ny", "rumny");
            Assert.False(ExchangeServerHelper.WorkwithExchangeServer("Rum Ny", "rumny", "Get"));
            Assert.True(ExchangeServerHelper.WorkwithExchangeServer("Rum Ny", "rumny", "New"));
            Assert.True(ExchangeServerHelper.WorkwithExchangeServer("Rum Ny", "rumny", "Get"));
            Assert.True(ExchangeServerHelper.CheckIfContactEmailIsPresent("rumny@mail.example"));
        }

        [Fact]
        public void WorkwithExchangeServer_Update_RemakesTheContactWithTheRoomAddress()
        {
            CreateRoomContact("Rum Uppdatera", "rumuppdatera");
            // Update rebuilds the contact; afterwards Get succeeds and the old corp.com address is
            // no longer found.
            Assert.True(ExchangeServerHelper.WorkwithExchangeServer("Rum Uppdatera", "rumuppdatera", "Update"));
            Assert.True(ExchangeServerHelper.WorkwithExchangeServer("Rum Uppdatera", "rumuppdatera", "Get"));
            Assert.False(ExchangeServerHelper.CheckIfContactEmailIsPresent("rumuppdatera@corp.com"));
        }

        [Fact]
        public void WorkwithExchangeServer_Update_TakesADisplayNameWithoutInkomnaEbrev()
        {
            // This contact's display name is just the room name and its third argument is null,
            // unlike the contacts CreateRoomContact makes, and Update must still succeed.
            ExchangeServerHelper.CreateContact("Rum Utan", "Rum Utan", null, "rumutan", ExchangeServerHelper.GetOrganizationalUnit());
            Assert.True(ExchangeServerHelper.WorkwithExchangeServer("Rum Utan", "rumutan", "Update"));
            Assert.True(ExchangeServerHelper.WorkwithExchangeServer("Rum Utan", "rumutan", "Get"));
        }

        [Fact]
        public void WorkwithExchangeServer_Delete_RemovesTheContact()
        {
            CreateRoomContact("Rum Radera", "rumradera");
            Assert.True(ExchangeServerHelper.WorkwithExchangeServer("Rum Radera", "rumradera", "Delete"));
            Assert.False(ExchangeServerHelper.CheckIfContactEmailIsPresent("rumradera@corp.com"));
            // Deleting again returns false because the contact is already gone.
            Assert.False(ExchangeServerHelper.WorkwithExchangeServer("Rum Radera", "rumradera", "Delete"));
        }

        [Fact]
        public void CreateDLandMembers_MakesTheRoomsGroup()
        {
            CreateRoomContact("Rum Grupp", "rumgrupp");
            Assert.False(ExchangeServerHelper.CheckIfDistributionListExist("rumgrupp"));
            // The group is looked up by the mail name, not by the room name.
            Assert.True(ExchangeServerHelper.CreateDLandMembers("Rum Grupp", "rumgrupp"));
            Assert.True(ExchangeServerHelper.CheckIfDistributionListExist("rumgrupp"));
        }

        [Fact]
        public void CreateDLandMembers_WithoutAMailNameMakesNoGroup()
        {
            // An empty mail name still returns true but leaves no group to find.
            Assert.True(ExchangeServerHelper.CreateDLandMembers("Rum Utan Grupp", ""));
            Assert.False(ExchangeServerHelper.CheckIfDistributionListExist(""));
        }

        [Fact]
        public void CreateDLandMembers_FailsWhenTheRoomHasNoContact()
        {
            //Looks for the contact six times, five seconds apart
            Assert.False(ExchangeServerHelper.CreateDLandMembers("Rum Saknas", "rumsaknas"));
        }

        [Fact]
        public void UpdateDLandMembers_ReplacesTheOldGroup()
        {
            CreateRoomContact("Rum Byt", "rumbyt");
            ExchangeServerHelper.CreateDLandMembers("Rum Byt", "rumbytgammal");
            // The group moves from the old mail name to the new one.
            Assert.True(ExchangeServerHelper.UpdateDLandMembers("Rum Byt", "rumbytny", "rumbytgammal"));
            Assert.False(ExchangeServerHelper.CheckIfDistributionListExist("rumbytgammal"));
            Assert.True(ExchangeServerHelper.CheckIfDistributionListExist("rumbytny"));
            //The new group's name is taken: the old group is gone, and no new one is made
            ExchangeServerHelper.CreateDLandMembers("Rum Byt", "rumbytgammal");
            Assert.False(ExchangeServerHelper.UpdateDLandMembers("Rum Byt", "rumbytny", "rumbytgammal"));
        }

        [Fact]
        public void DeleteDLandMembers_RemovesTheGroupAndTheContact()
        {
            CreateRoomContact("Rum Slut", "rumslut");
            ExchangeServerHelper.CreateDLandMembers("Rum Slut", "rumslut");
            // One call removes both the group and the room's contact.
            Assert.True(ExchangeServerHelper.DeleteDLandMembers("Rum Slut", "rumslut"));
            Assert.False(ExchangeServerHelper.CheckIfDistributionListExist("rumslut"));
            Assert.False(ExchangeServerHelper.CheckIfContactEmailIsPresent("rumslut@corp.com"));
        }

        [Fact]
        public void DeleteDLContactForManualLists_RemovesTheContactAndItsGroup()
        {
            CreateRoomContact("manuell", "manuell");
            ExchangeServerHelper.CreateDLandMembers("manuell", "manuell");
            // Here the room name and the mail name are the same, and the single argument is enough
            // to remove both the contact and the group made under that name.
            Assert.True(ExchangeServerHelper.DeleteDLContactForManualLists("manuell"));
            Assert.False(ExchangeServerHelper.CheckIfDistributionListExist("manuell"));
            Assert.False(ExchangeServerHelper.CheckIfContactEmailIsPresent("manuell@corp.com"));
        }

        [Fact]
        public void FilterSwedishCharacters_LowersTrimsAndReplaces()
        {
            // " Ärlig Göran på Ön " is trimmed and lowered, and ä, å and ö are replaced by a, a
            // and o, which gives "arlig goran pa on".
            Assert.Equal("arlig goran pa on", ExchangeServerHelper.filterSwedishCharacters(" Ärlig Göran på Ön "));
        }
    }
}
