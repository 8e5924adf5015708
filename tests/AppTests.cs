/*
 * End-to-end tests that drive the app with the phone host's text commands (type, enter, tap, go,
 * js, sleep, resume) and check the printed screen, the properties file and the server's answers.
 * The constructor writes the data file and starts DocumentServer before any phone exists.
 * StartPhone resets the app's statics and starts a phone, and SignIn builds on it by filling the
 * sign-in fields and pressing enter in the password field. Parallel runs are turned off because
 * every test sets process-wide environment variables and the app's statics. One test checks the
 * encryption helpers directly against a PBKDF2 and AES decrypt that splits the key bytes the same
 * way as the server.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using RenleVia.V5;
using RenleVia.V5.Utils;
using RenleVia.V5.ViewModels;
using RenleVia.V5.Views;
using Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenleVia.V5.Tests
{
    /// <summary>
    /// Each test starts the server stand-in on a free loopback port with its own data, and the
    /// phone stand-in with an empty properties file, as a fresh install does.
    /// </summary>
    public class AppTests : IDisposable
    {
        /// <summary>
        /// Holds the data file, properties, secure storage and test photos of this test; Dispose
        /// deletes it with all its contents.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("renlevia").FullName;
        readonly string host;
        WebApplication server;

        public AppTests()
        {
            // Asking for port 0 makes the system pick a free loopback port; the listener only
            // reads that port and is stopped before the server binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            host = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            // Starting data: one two-day-old work item for ayse, which the sign-in test expects in
            // the inbox as "1 work items Eski iş".
            WriteData(new WorkItem("ayse", "Eski iş", DateTime.Now.AddDays(-2)));
            StartServer();
            // Environment variables are process-wide, so each test points the properties and
            // secure storage into its own folder and clears the photo and location settings that
            // an earlier test may have set.
            Environment.SetEnvironmentVariable("PHONE_PROPERTIES", Path.Combine(folder, "properties.json"));
            Environment.SetEnvironmentVariable("PHONE_SECURE_STORAGE", Path.Combine(folder, "secure"));
            foreach (var setting in new[] { "PHONE_CAMERA_PHOTO", "PHONE_GALLERY_PHOTO", "PHONE_LOCATION" })
                Environment.SetEnvironmentVariable(setting, null);
        }

        public void Dispose()
        {
            // The server goes first, as it reads data.json from this folder on every request.
            StopServer();
            Directory.Delete(folder, true);
        }

        // Off the phone's main thread, whose queue runs only while the phone pumps it.
        void StartServer()
        {
            // The host reads --urls and --Data as configuration, so the server listens on this
            // test's port and reads this test's data file.
            server = DocumentServer.Build(new[] { "--urls", host, "--Data", Path.Combine(folder, "data.json") });
            // Wait blocks until the server listens, so the phone's first request finds it.
            Task.Run(() => server.StartAsync()).Wait();
        }

        void StopServer() => Task.Run(() => server.StopAsync()).Wait();

        void WriteData(params WorkItem[] workItems)
        {
            // Passwords are stored in clear text here; the server compares them with the password
            // it decrypts from the app's request.
            var users = new List<User> { new("ayse", "ayse123"), new("mehmet", "mehmet123") };
            var documents = new List<Document> { new("ayse", "Sözleşme 14"), new("mehmet", "Teklif 88") };
            // Written with Newtonsoft and read by System.Text.Json with case-insensitive names, so
            // only the property names' letters must match.
            File.WriteAllText(Path.Combine(folder, "data.json"), JsonConvert.SerializeObject(new Data(users, workItems.ToList(), documents)));
        }

        /// <summary>
        /// A new start of the app on the phone: a new process has the app's statics anew.
        /// </summary>
        static Phone.Phone StartPhone()
        {
            // These statics outlive a Phone object; without the reset, a second start in the same
            // test would reuse the first phone's connection and flags.
            App.connect = new PaperworkConnect();
            App.global = new Global();
            App.IsActive = false;
            var phone = new Phone.Phone();
            // Start settles the app, so the first page is already shown on return.
            phone.Start();
            return phone;
        }

        Phone.Phone SignIn(string password = "ayse123", string address = null)
        {
            var phone = StartPhone();
            // A null address means this test's server; the fields are typed in order and enter on
            // Password submits them.
            phone.Run("type HostName " + (address ?? host));
            phone.Run("type UserName ayse");
            phone.Run("type Password " + password);
            phone.Run("enter Password");
            return phone;
        }

        [Fact]
        public void EncryptorHashesEncodesAndEncrypts()
        {
            // Fixed expected digests of "abc", in upper-case hex.
            Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", Encryptor.sha1encrypt("abc"));
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", Encryptor.sha256encrypt("abc"));
            Assert.Equal("xZ9pZnJl", Shared.EncodeTo64("şifre"));
            Assert.Equal("şifre", Shared.DecodeFrom64("xZ9pZnJl"));
            Assert.Equal("a+b%2b%2fc", Shared.EncodeTo64URL("a b+/c"));
            Assert.Equal("a b+/c", Shared.DecodeFrom64URL("a+b%2b%2fc"));

            // The URL-safe variant must equal the URL encoding of the plain result, and the plain
            // result must decrypt with Shared's key, salt and iteration count.
            var cipher = Encryptor.Aes256Encrypt("gizli şifre", false);
            Assert.Equal(Shared.EncodeTo64URL(cipher), Encryptor.Aes256Encrypt("gizli şifre", true));
            Assert.Equal("gizli şifre", Decrypt(cipher));
            var from = new DateTime(2026, 1, 2, 3, 4, 5);
            // The ticket is expected to be its fields joined by ';' and encrypted, with dates as
            // yyyy-MM-dd HH:mm:ss and the last flag true written as "T"; the first argument,
            // false, adds no field.
            var ticket = Shared.createTicket(false, "g", "repo", "443", from, from.AddDays(1), 3, "T", "o", "a", "f", "1", "n", true);
            Assert.Equal("g;repo;443;2026-01-02 03:04:05;2026-01-03 03:04:05;3;T;o;a;f;1;n;T", Decrypt(ticket));
        }

        static string Decrypt(string cipher)
        {
            // 48 PBKDF2-SHA1 bytes: the first 32 are the AES-256 key and the last 16 the CBC IV,
            // the same split the server's Decrypt uses.
            var bytes = Rfc2898DeriveBytes.Pbkdf2(Shared.AESKEY, Encoding.UTF8.GetBytes(Shared.SALT), Shared.ITERATION, HashAlgorithmName.SHA1, 48);
            using var aes = Aes.Create();
            aes.Key = bytes[..32];
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipher), bytes[32..]));
        }

        [Fact]
        public void SignInOpensTheInboxAndErrorsStayOnTheSignInPage()
        {
            // A wrong password must keep the sign-in page and bring the server's message as an
            // alert titled Error.
            var phone = SignIn("yanlis");
            Assert.IsType<LoginPage>(phone.Shown);
            Assert.Contains("alert: Error: Kullanıcı adı veya şifre yanlış", phone.Screen());

            // type with no text clears the field, so the tap below signs in with no host and must
            // alert without leaving the page.
            phone.Run("type HostName");
            phone.Run("type Password ayse123");
            phone.Run("tap Giriş");
            Assert.IsType<LoginPage>(phone.Shown);
            Assert.Contains("alert: Error: ", phone.Screen());

            phone.Run("type HostName " + host);
            phone.Run("tap Giriş");
            var screen = phone.Screen();
            Assert.IsType<PwInbox>(phone.Shown);
            // Tabs are listed in order, the selected one in brackets; the inbox address must carry
            // the new session as clientId.
            Assert.Contains("tabs: [İşlerim] Belgeler Çıkış Hakkında", screen);
            Assert.Contains($"web: {host}/Mobile/Inbox?clientId={App.connect.ClientId}&", screen);
            Assert.Contains("1 work items Eski iş", screen);
        }

        [Fact]
        public void NextStartFillsTheFieldsAndSignsInByItself()
        {
            SignIn();
            // The properties saved after sign-in must not hold the clear password.
            Assert.DoesNotContain("ayse123", File.ReadAllText(Environment.GetEnvironmentVariable("PHONE_PROPERTIES")));
            // A second start with the same properties and secure storage must reach the inbox
            // without any typing.
            var phone = StartPhone();
            Assert.IsType<PwInbox>(phone.Shown);
            Assert.True(App.connect.Connected);

            phone.Run("tap Çıkış");
            // After sign-out the fields are filled again and the password is masked with one star
            // per character (ayse123 gives seven); removing "\r" lets this run with Windows line
            // ends.
            Assert.Contains($"HostName: {host}\nUserName: ayse\nPassword: *******", phone.Screen().Replace("\r", ""));
        }

        [Fact]
        public void TabsShowTheirServerPagesAndReloadOnReturn()
        {
            var phone = SignIn();
            var inbox = phone.Screen();
            phone.Run("tap Belgeler");
            var archive = phone.Screen();
            Assert.Contains($"web: {host}/Mobile/Archive?clientId={App.connect.ClientId}&", archive);
            Assert.Contains("1 documents Sözleşme 14", archive);

            phone.Run("tap İşlerim");
            Assert.Contains("/Mobile/Inbox?", phone.Screen());
            // A return to a tab must give a screen different from its first visit, which the
            // test's name ties to the page being fetched again.
            Assert.NotEqual(inbox, phone.Screen());
            phone.Run("tap Belgeler");
            Assert.Contains("/Mobile/Archive?", phone.Screen());
            Assert.NotEqual(archive, phone.Screen());

            phone.Run("tap Hakkında");
            var about = phone.Screen();
            // The about page is asked for with vers=5.12, which the server echoes back as the app
            // version.
            Assert.Contains($"/Mobile/About?clientId={App.connect.ClientId}&vers=5.12&", about);
            Assert.Contains("App version: 5.12", about);
        }

        [Fact]
        public void ReportsRouteOpensTheReportPage()
        {
            var phone = SignIn();
            // go passes the route to Shell.GoToAsync and settles the phone before waiting on the
            // navigation.
            phone.Run("go PwReports");
            Assert.IsType<PwReports>(phone.Shown);
            // The report address has a slash before the query, unlike the tabs' addresses; the
            // expected content shows that the server still serves /Mobile/Report for it.
            Assert.Contains($"/Mobile/Report/?clientId={App.connect.ClientId}&", phone.Screen());
            Assert.Contains("ayse: 1 work items, 1 documents", phone.Screen());
        }

        [Fact]
        public void WebPageGetsPhotoDeviceDataAndPosition()
        {
            // Small files, so the expected scripts can carry each file's name and its whole
            // content in Base64.
            var photo = Path.Combine(folder, "kamera.jpg");
            var picked = Path.Combine(folder, "galeri.png");
            File.WriteAllBytes(photo, new byte[] { 1, 2, 3 });
            File.WriteAllBytes(picked, new byte[] { 4, 5 });
            Environment.SetEnvironmentVariable("PHONE_CAMERA_PHOTO", photo);
            Environment.SetEnvironmentVariable("PHONE_GALLERY_PHOTO", picked);
            Environment.SetEnvironmentVariable("PHONE_LOCATION", "41.015,28.979");
            var phone = SignIn();

            // js calls the action that the web page registered, here with PHOTO and CAMERA; the
            // answer must come back as a script call into the page.
            phone.Run("js PHOTO CAMERA");
            Assert.Contains("script: setresult_selectphoto('kamera.jpg','AQID')", phone.Screen());
            phone.Run("tap Belgeler");
            // Reading the screen clears the events so far, so the next screen holds only the
            // answers below.
            phone.Screen();
            phone.Run("js PHOTO GALLERY");
            phone.Run("js DEVICEINFO");
            phone.Run("js GPS");
            var screen = phone.Screen();
            Assert.Contains("script: setresult_selectphoto('galeri.png','BAU=')", screen);
            Assert.Contains($"script: setresult_getdeviceinfo('{{\"Name\":\"{Environment.MachineName}\",", screen);
            Assert.Contains("script: setresult_getgpslocation('41.015,28.979')", screen);
        }

        [Fact]
        public void WithoutCameraAnAlertAndACancelledPickGetsNoAnswer()
        {
            var phone = SignIn();
            phone.Screen();
            // With no photo or location settings, the camera must give an alert, the gallery pick
            // is cancelled and there is no fix, so no script may be sent back.
            phone.Run("js PHOTO CAMERA");
            phone.Run("js PHOTO GALLERY");
            phone.Run("js GPS");
            var screen = phone.Screen();
            Assert.Contains("alert: Kamera: Kamera kullanılamıyor. [Tamam]", screen);
            Assert.DoesNotContain("script:", screen);
        }

        [Fact]
        public void BadgeCountsTheNewWorkItemsAndSleepStopsIt()
        {
            var phone = SignIn();
            // Written after sign-in: two new items for ayse, one ten-minute-old item and one item
            // for another user, so the expected badge is 2.
            WriteData(new WorkItem("ayse", "Eski iş", DateTime.Now.AddMinutes(-10)), new WorkItem("ayse", "Yeni 1", DateTime.Now),
                new WorkItem("ayse", "Yeni 2", DateTime.Now), new WorkItem("mehmet", "Başkasının", DateTime.Now));
            // Sleep must save the properties and stop the badge updates, so firing the timers
            // while asleep must leave no badge.
            phone.Run("sleep");
            Assert.Contains("\"UserName\":\"ayse\"", File.ReadAllText(Environment.GetEnvironmentVariable("PHONE_PROPERTIES")));
            phone.FireTimers();
            Assert.Contains("toolbar badge: none", phone.Screen());

            // After resume, firing the timers must count ayse's new items into the badge.
            phone.Run("resume");
            phone.FireTimers();
            Assert.Contains("toolbar badge: 2", phone.Screen());
        }

        [Fact]
        public void SessionTheServerLostSendsTheAppBackToSignIn()
        {
            var phone = SignIn();
            // Build creates a new, empty session table on each call, so after the restart the
            // app's next timed request finds no session and the app must go back to sign-in.
            StopServer();
            StartServer();
            phone.FireTimers();
            Assert.IsType<LoginPage>(phone.Shown);
        }

        [Fact]
        public void SignOutEndsTheServerSession()
        {
            var phone = SignIn();
            var clientId = App.connect.ClientId;
            phone.Run("tap Çıkış");
            Assert.IsType<LoginPage>(phone.Shown);
            Assert.False(App.connect.Connected);
            using var http = new HttpClient();
            // Task.Run keeps the request off the phone's synchronization context, whose queue
            // nobody pumps while Result blocks; with the old clientId the server must answer with
            // its no-session message as a JSON string.
            var count = Task.Run(() => http.GetStringAsync($"{host}/UserInbox/GetWorkitemsCount?clientId={clientId}&aWhere=2026-01-01 00:00:00.000")).Result;
            Assert.Equal("\"Session could not be found\"", count);
        }

        [Fact]
        public void CheckSystemTellsWhetherTheServerAnswers()
        {
            SignIn();
            Assert.True(App.connect.CheckSystem());
            StopServer();
            Assert.False(App.connect.CheckSystem());
            // The server is started again so that Dispose has a running server to stop.
            StartServer();
        }

        [Fact]
        public void AboutPage2TakesItsTitleFromTheViewModel()
        {
            // A page needs Device.PlatformServices and the services that Phone.Start registers, so
            // a phone starts before the page is built.
            StartPhone();
            Assert.Equal("Hakkında", new AboutPage2().Title);
        }
    }
}
