using System.IO;
using System.Linq;
using System.Text;
using GARNOTIA.Security;
using Xunit;

namespace Tests.Security
{
    public class CredentialStoreTests
    {
        [Fact]
        public void SavedCredentialIsReadBackProtectedAndDeleted()
        {
            var saved = new Credential("UiTest_Basic_http://proxy:3128/", CredentialType.Domain, "DOM\\bob", "s3cret-pw".GetSecureString(), CredentialPersistence.LocalComputer, "desc");
            saved.Save();
            saved.Save(); // saving the same target again replaces it

            // A new set reads the store file, as the program does after a restart.
            var found = new CredentialSet("UiTest_Basic*").ToList();
            Assert.Single(found);
            Assert.Equal("DOM\\bob", found[0].UserName);
            Assert.Equal("s3cret-pw", found[0].Password.GetString());
            Assert.Equal("desc", found[0].Description);
            Assert.Equal(saved.LastWriteTime, found[0].LastWriteTime);
            Assert.Empty(new CredentialSet("UiTest_Basic")); // without '*' the whole name must match
            byte[] file = File.ReadAllBytes(CredentialStore.FileName);
            Assert.DoesNotContain("s3cret-pw", Encoding.UTF8.GetString(file));

            found[0].Delete();
            Assert.Empty(new CredentialSet("UiTest_Basic*"));
        }
    }
}
