/*
 * These tests drive the process-wide Model after or before a login. They cover opening the folder,
 * a disconnect and a new login, and a second synchronized folder with its own storage container.
 * They also exercise helpers the screens use: the country list, size formatting, email and phone
 * checks, password encryption, slideshow manifests and registry values.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Telmeria.Sysatia.Sync;
using Telmeria.Sysatia.Sync.Miscellaneous;
using Xunit;
using File = System.IO.File;

namespace Telmeria.Sysatia.Tests
{
    /// <summary>
    /// Open, disconnect, further synchronized folders, and the calls the client's screens make.
    /// </summary>
    public class ClientCallTests : ModelTest
    {
        [Fact]
        public void OpeningTheFolderAsksForALoginFirst()
        {
            // The handler is removed in finally because the Model outlives the test. A handler
            // left attached would keep counting in later tests.
            int requested = 0;
            EventHandler onRequest = (s, e) => requested++;
            M.ConnectionRequested += onRequest;
            try
            {
                // Without a login the folder is not shown and one connection request is raised.
                // After the login it is shown with no further request.
                Assert.False(M.ShowSynchronizedDir());
                Assert.Equal(1, requested);
                Login();
                Assert.True(M.ShowSynchronizedDir());
                Assert.Equal(1, requested);
            }
            finally
            {
                M.ConnectionRequested -= onRequest;
            }
        }

        [Fact]
        public void ADisconnectStopsEverythingAndALoginStartsAgain()
        {
            Login();
            // Paused before disconnecting, so the next assert also shows that Disconnect clears
            // the paused flag.
            M.StateManager.IsPaused = true;
            M.Disconnect();
            Assert.False(M.IsLogged || M.Option.IsConnected || M.Option.IsPaused);
            Assert.Null(M.Option.Identifiers);
            Assert.Null(M.ApiProxy);
            Assert.Null(M.CurrentAccount);
            Assert.Equal(StateManager.State.NotConnected, M.StateManager.CurrentState);
            // A file written while disconnected must not reach storage, even after three seconds.
            Write(Local("offline.txt"), "written while disconnected");
            Thread.Sleep(3000);
            Assert.False(File.Exists(Remote("offline.txt")));

            // A null folder reuses the folder from the first login, where offline.txt was written.
            Login(newFolder: false);
            Assert.Equal(StateManager.State.Idle, M.StateManager.CurrentState);
            Sync();
            // The file from the offline period is uploaded on the first sync after logging in
            // again.
            WaitFor(() => File.Exists(Remote("offline.txt")));
        }

        [Fact]
        public void AFurtherSynchronizedFolderHasItsOwnContainer()
        {
            Login();
            string reason;
            // A blank name and the name of the existing container are refused.
            Assert.False(M.PathController.IsSynchronizationNameValid(" ", out reason));
            Assert.False(M.PathController.IsSynchronizationNameValid("default", out reason));
            Assert.True(M.PathController.IsSynchronizationNameValid("photos", out reason));

            // Folder is already synchronized, so using it again throws.
            Assert.Throws<RootPathController.NestedSyncException>(() => M.PathController.CreateNewSynchronizedDir("again", Folder, true));
            var photos = M.PathController.CreateNewSynchronizedDir("photos", Path.Combine(Root, "photos"), true);
            // The new container's metadata records the local path it is bound to.
            Assert.Equal(Path.Combine(Root, "photos"), M.CurrentAccount.Metadata(photos, CancellationToken.None, true)["sysatia-syncfolder-localpath"]);
            Write(Path.Combine(Root, "photos", "p.txt"), "photo");
            Sync();
            // The file lands under storage/alice/photos, not in the default container.
            WaitFor(() => File.Exists(Path.Combine(Storage, "alice", "photos", "p.txt")));
            Assert.NotEmpty(photos.ContainedFiles());

            // Removing the synchronization deletes the remote container and the folder's records,
            // and leaves only "default" in the list.
            photos.DeleteSynchronizationFromRemote(CancellationToken.None);
            Assert.False(Directory.Exists(Path.Combine(Storage, "alice", "photos")));
            Assert.Empty(photos.ContainedFiles());
            Assert.Equal(new[] { "default" }, M.PathController.SynchronizedDirs.Select(s => s.Name));
        }

        [Fact]
        public void CountriesLeaveOutNorthKoreaAndIran()
        {
            var countries = M.AvailableCountries.Select(r => r.Name).ToList();
            Assert.Contains("FR", countries);
            Assert.DoesNotContain("KP", countries);
            Assert.DoesNotContain("IR", countries);
            // No country appears twice.
            Assert.Equal(countries.Count, countries.Distinct().Count());
        }

        [Fact]
        public void SizesReadInHumanUnits()
        {
            // Units step by 1024, so 1536 bytes gives "1.5 KB". Above PB there is no larger unit,
            // so 2 × 1024^6 bytes reads as "2048 PB".
            Assert.Equal("512 B", Measure.GetHumanFriendlyValue(512));
            Assert.Equal("1.5 KB", Measure.GetHumanFriendlyValue(1536));
            Assert.Equal("3 GB", Measure.GetHumanFriendlyValue(3L * 1024 * 1024 * 1024));
            Assert.Equal("7 PB", Measure.GetHumanFriendlyValue(7 * Math.Pow(1024, 5)));
            Assert.Equal("2048 PB", Measure.GetHumanFriendlyValue(2 * Math.Pow(1024, 6)));
        }

        [Fact]
        public void EmailsAndPhoneNumbersAreChecked()
        {
            var check = new RegexUtilities();
            Assert.True(check.IsValidEmail("alice@example.com"));
            Assert.False(check.IsValidEmail("alice@"));
            Assert.False(check.IsValidEmail(""));
            // Spaces and a leading + are accepted, and so are ten bare digits. Five digits are
            // refused.
            Assert.True(check.IsValidPhoneNumber("+33 6 12 34 56 78"));
            Assert.True(check.IsValidPhoneNumber("0612345678"));
            Assert.False(check.IsValidPhoneNumber("12345"));
        }

        [Fact]
        public void IdentifiersKeepThePasswordEncrypted()
        {
            var ids = new Identifiers("alice", "secret");
            Assert.NotEqual("secret", ids.EncryptedPassword);
            var copy = new Identifiers { Login = "alice", EncryptedPassword = ids.EncryptedPassword };
            // DecryptedPassword is read back to a plain string through the NetworkCredential
            // constructor. A copy built from the login and the encrypted value alone is enough to
            // decrypt it.
            var password = new System.Net.NetworkCredential(string.Empty, copy.DecryptedPassword).Password;
            Assert.Equal("secret", password);
            // Encrypting the same password twice gives different text.
            Assert.NotEqual(ids.EncryptedPassword, new Identifiers("alice", "secret").EncryptedPassword);
            Assert.True(new Identifiers().IsEmpty());

            var encryption = new Encryption();
            var altered = Convert.FromBase64String(encryption.Encrypt("a password of more than one block", "alice"));
            // Flipping one bit 40 bytes before the end must make Decrypt throw FormatException
            // rather than return altered text.
            altered[altered.Length - 40] ^= 1;
            Assert.Throws<FormatException>(() => encryption.Decrypt(Convert.ToBase64String(altered), "alice"));
        }

        [Fact]
        public void ASlideshowManifestIsRead()
        {
            var path = Path.Combine(Root, "manifest.xml");
            Write(path, "<Slideshow><Images><Image><Url>file:///a.png</Url><Time>5</Time><ClickableAreas><ClickableArea>" +
                "<TopLeftX>1</TopLeftX><TopLeftY>2</TopLeftY><BottomRightX>3</BottomRightX><BottomRightY>4</BottomRightY><Url>https://sysatia.example/</Url>" +
                "</ClickableArea></ClickableAreas></Image><Image><Url>b.png</Url></Image></Images></Slideshow>");
            // The manifest is read from a file URI.
            var manifest = SlideshowManifest.Fetch(new Uri(path));
            Assert.Equal(2, manifest.Images.Count);
            Assert.Equal(5u, manifest.Images[0].Time);
            Assert.Equal(3u, manifest.Images[0].ClickableAreas[0].BottomRightX);
            // The second image has no Time element and reads 10.
            Assert.Equal(10u, manifest.Images[1].Time);
        }

        [Fact]
        public void TheRegistryKeepsValues()
        {
            // A new key each run, so leftovers from earlier runs cannot make the first assert
            // fail.
            var key = @"Software\sysaTia-tests\" + Guid.NewGuid().ToString("N");
            Assert.False(Registry.Exists(key));
            Registry.Export("folder", "/home/alice/sysaTia", key);
            Assert.True(Registry.Exists(key));
            Assert.Equal("/home/alice/sysaTia", Registry.Import("folder", key));
            Registry.Delete("folder", key);
            // Once the value is deleted, Import returns the given default.
            Assert.Equal("none", Registry.Import("folder", key, "none"));
        }
    }
}
