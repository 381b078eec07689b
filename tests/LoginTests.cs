using System.Collections.Generic;
using System.IO;
using Telmeria.Sysatia.Sync.Miscellaneous;
using Telmeria.Sysatia.Sync;
using Xunit;
using File = System.IO.File;

namespace Telmeria.Sysatia.Tests
{
    public class LoginTests : ModelTest
    {
        private readonly List<LoginEventArgs> _logins = new List<LoginEventArgs>();

        public LoginTests()
        {
            // Every login event is recorded, and the tests check the last one.
            M.LoginEvent += (s, e) => _logins.Add(e);
        }

        [Fact]
        public void FirstLoginCreatesTheFolderAndALaterLoginUsesIt()
        {
            Login();
            Assert.True(Directory.Exists(Folder));
            Assert.Equal(StateManager.State.Idle, M.StateManager.CurrentState);
            Assert.Equal(LoginEventArgs.eLoginState.Success, _logins[_logins.Count - 1].Logged);

            M.Disconnect();
            Login(newFolder: false);
            // The saved local path ends with "/".
            Assert.Equal(Folder + "/", M.PathController.GetSynchronizedDirByName("default").LocalPath);
            Assert.Equal(string.Format(Translations.WELCOME, "alice"), _logins[_logins.Count - 1].Message);
        }

        /// <summary>
        /// A wrong password and an unknown login both fail and leave the state NotConnected.
        /// </summary>
        [Theory]
        [InlineData("alice", "wrong")]
        [InlineData("bob", "secret")]
        public void WrongIdentifiersAreRefused(string login, string password)
        {
            Assert.False(Program.Login(M, login, password, Folder));
            Assert.False(M.IsLogged);
            Assert.Equal(LoginEventArgs.eLoginState.Failure, _logins[_logins.Count - 1].Logged);
            Assert.Equal(StateManager.State.NotConnected, M.StateManager.CurrentState);
        }

        [Fact]
        public void TheGreetingDecidesWhetherTheLoginGoesOn()
        {
            var greetings = new List<GreetingEventArgs>();
            M.GreetingEvent += (s, e) => greetings.Add(e);
            // greetings.json in the storage is the greeting the login reads. With CanContinue
            // false, the login stops with VERSION_ERROR and a critical greeting.
            var path = Path.Combine(Storage, "greetings.json");
            File.WriteAllText(path, "{\"FlashMessage\": \"Please update\", \"UpgradeLink\": \"https://sysatia.example/get\", \"CanContinue\": false}");
            Assert.False(Program.Login(M, "alice", "secret", Folder));
            Assert.Equal(Translations.VERSION_ERROR, _logins[_logins.Count - 1].Message);
            Assert.True(greetings[0].IsCritical);
            Assert.Equal("Please update", greetings[0].Message);

            // With CanContinue true, the login goes on and the greeting is not critical.
            File.WriteAllText(path, "{\"FlashMessage\": \"Welcome back\", \"CanContinue\": true}");
            Login();
            Assert.False(greetings[1].IsCritical);
        }

        [Fact]
        public void IdentifiersThatCannotBeDecryptedGiveTheReadError()
        {
            // A password encrypted with a second argument other than the login, or text that is
            // not Base64, gives IDENT_READ_ERROR rather than an exception.
            Assert.False(M.Login(new Identifiers { Login = "alice", EncryptedPassword = new Encryption().Encrypt("secret", "someone else") }));
            Assert.Equal(Translations.IDENT_READ_ERROR, _logins[_logins.Count - 1].Message);
            Assert.False(M.Login(new Identifiers { Login = "alice", EncryptedPassword = "not base64!" }));
            Assert.Equal(Translations.IDENT_READ_ERROR, _logins[_logins.Count - 1].Message);
        }
    }
}
