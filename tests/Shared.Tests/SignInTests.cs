/*
 * End-to-end sign-in tests, one EndToEnd world per test. Each test starts a client or service and
 * creates a profile. It then drives the client's UI calls, such as loginCredentials,
 * loginCertificate, loginOtp or loginSaml. It ends by waiting for a setModel whose view is
 * connecting and checking the username, or for one carrying an externalErrorMessage. Controller
 * log lines are awaited with WaitForLine, and SAML addresses are read from standard error through
 * ClientLog. Browse then plays the browser, and StoredCertificate puts client certificates from a
 * throwaway CA into the current user's store.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Shared.Tests
{
    public class SignInTests
    {
        /// <summary>
        /// The client logs each address it would open in a browser to standard error, and this
        /// shared tee is where WaitForUrl reads those addresses back.
        /// </summary>
        private static readonly StandardErrorTee ClientLog = StandardErrorTee.Instance;

        [Fact]
        public void CertificateFromTheUserStoreSignsInAndAnUnknownOneShowsTheError()
        {
            using var world = new EndToEnd();
            // Both certificates sit in the current user's personal store while the test runs. The
            // using declarations remove them when the method ends, even after a failed assertion.
            using var known = new StoredCertificate("CN=carol, O=Example");
            using var unknown = new StoredCertificate("CN=mallory, O=Example");
            var ui = world.Start("client");
            // The certificate profile's login view must already be of the certificate type before
            // the client lists the store's certificates.
            Assert.Equal("certificate", (string)world.CreateProfile(ui, "certificate")["login"]["loginView"]["type"]);
            // Earlier models can have an empty certificateLogin, so the wait is for the first
            // model in which it has values.
            var login = ui.WaitFor("setModel", m => m["login"]?["loginView"]?["certificateLogin"]?.HasValues == true);
            var listed = login["login"]["loginView"]["certificateLogin"]["certificates"].Select(c => (string)c["thumbprint"]).ToList();
            Assert.Contains(known.Certificate.Thumbprint, listed);

            // The controller does not know this certificate even though it is in the store, so the
            // sign-in fails and the login view carries the error instead of moving on.
            ui.CallWhenPending("loginCertificate", new { thumbprint = unknown.Certificate.Thumbprint, rememberMe = false });
            var failed = ui.WaitFor("setModel", m => m["login"]?["loginView"]?["externalErrorMessage"] != null);
            Assert.Equal("Sign-in with the certificate failed.", (string)failed["login"]["loginView"]["externalErrorMessage"]);

            // rememberMe true lets the restarted client below sign in without a login call.
            ui.CallWhenPending("loginCertificate", new { thumbprint = known.Certificate.Thumbprint, rememberMe = true });
            Assert.Equal("carol", (string)ui.WaitFor("setModel", m => (string)m["view"] == "connecting")["sessionDetails"]["username"]);
            ui.Call("shutdown");
            // Waiting until the UI port is closed keeps the next start from meeting the previous
            // instance still listening.
            SessionTests.WaitUntil(() => !StartTests.IsListening(ui.Port));
            ui.Dispose();

            // The remembered certificate signs in again after a restart, without a login call.
            using var again = world.Start("client");
            // autoLogin true makes the client use the remembered certificate; the same username
            // must come back.
            again.Call("ready", new { autoLogin = true });
            Assert.Equal("carol", (string)again.WaitFor("setModel", m => (string)m["view"] == "connecting")["sessionDetails"]["username"]);
        }

        [Fact]
        public void ServiceSignsInWithItsCertificateFileAndWithALocalStoreCertificate()
        {
            using var world = new EndToEnd();
            // The certificate is issued but not put into any store; the service gets it only as a
            // password-protected PKCS#12 file in the controller's state folder.
            var certificate = StoredCertificate.Issue("CN=carol, O=Example");
            var file = Path.Combine(world.ControllerState, "carol.p12");
            File.WriteAllBytes(file, certificate.Export(X509ContentType.Pkcs12, "secret"));
            using var configurator = world.Start("service");
            try
            {
                var configured = configurator.Call("configure", new
                {
                    controllerurl = world.ProfileLink("certificate"), authenticationCertificateName = file,
                    authenticationCertificatePassword = "secret"
                });
                // When the assertion fails, the whole response is shown as its message.
                Assert.True((bool)configured["success"], configured.ToString());
                // WaitForLine consumes the line it returns, so the second wait for the same text
                // below needs a second sign-in.
                world.Controller.WaitForLine("'carol' signed in");

                // The file's certificate is now in the store, where the service finds it by name.
                configured = configurator.Call("configure", new { controllerurl = world.ProfileLink("certificate"), localComputerCertificateName = "carol" });
                Assert.True((bool)configured["success"], configured.ToString());
                // The configure response names where the certificate was found.
                Assert.Contains("'carol' in local computer certificate store", configured.ToString());
                world.Controller.WaitForLine("'carol' signed in");
            }
            finally
            {
                // Runs even when an assertion throws, and removes the certificate from the current
                // user's personal store by thumbprint.
                StoredCertificate.Remove(certificate.Thumbprint);
            }
        }

        [Fact]
        public void OnBoardingShowsTheSeedRefusesTheCodeOfAnotherTimeAndSignsInWithTheSeedsCode()
        {
            using var world = new EndToEnd();
            using var ui = world.Start("client");
            world.CreateProfile(ui);
            ui.CallWhenPending("loginCredentials", new { username = "dave", password = "dave-password", rememberMe = false });
            // This user's credentials lead to on-boarding, where the model carries the OTP seed,
            // its barcode and a prompt.
            var seed = ui.WaitFor("setModel", m => (string)m["login"]?["loginView"]?["type"] == "mfaCode");
            var secret = (string)seed["login"]["mfa"]["otpSecret"];
            Assert.Equal("JBFHX9CSUMMI2IFV", secret);
            Assert.NotEmpty((string)seed["login"]["mfa"]["otpBarcode"]);
            Assert.Equal("Enter the code of your authenticator app.", (string)seed["login"]["mfa"]["otpMessage"]);

            // This code comes from the right seed but for a time one minute earlier, and it must
            // be refused.
            ui.CallWhenPending("loginOtp", new { otp = ControllerStub.Totp.Code(secret, DateTimeOffset.UtcNow.AddSeconds(-60)) });
            var failed = ui.WaitFor("setModel", m => m["login"]?["loginView"]?["externalErrorMessage"] != null);
            Assert.Equal("The one-time code is not valid.", (string)failed["login"]["loginView"]["externalErrorMessage"]);

            // A code for the current time from the same seed is accepted.
            ui.CallWhenPending("loginOtp", new { otp = ControllerStub.Totp.Code(secret, DateTimeOffset.UtcNow) });
            Assert.Equal("dave", (string)ui.WaitFor("setModel", m => (string)m["view"] == "connecting")["sessionDetails"]["username"]);
        }

        [Fact]
        public void OnBoardingWithAnApprovedPushSignsIn()
        {
            using var world = new EndToEnd();
            using var ui = world.Start("client");
            world.CreateProfile(ui);
            ui.CallWhenPending("loginCredentials", new { username = "erin", password = "erin-password", rememberMe = false });
            // No call follows the push view; the approval alone moves the client on to connecting.
            ui.WaitFor("setModel", m => (string)m["login"]?["loginView"]?["type"] == "mfaPush");
            Assert.Equal("erin", (string)ui.WaitFor("setModel", m => (string)m["view"] == "connecting")["sessionDetails"]["username"]);
        }

        [Fact]
        public void RefusedPushShowsTheError()
        {
            using var world = new EndToEnd();
            using var ui = world.Start("client");
            world.CreateProfile(ui);
            ui.CallWhenPending("loginCredentials", new { username = "fred", password = "fred-password", rememberMe = false });
            var failed = ui.WaitFor("setModel", m => m["login"]?["loginView"]?["externalErrorMessage"] != null);
            // After a refused push, the view stays on mfaPush and shows the message.
            Assert.Equal("mfaPush", (string)failed["login"]["loginView"]["type"]);
            Assert.Equal("Additional authentication failed.", (string)failed["login"]["loginView"]["externalErrorMessage"]);
        }

        [Fact]
        public void SecurityKeyIsRegisteredOnTheFirstDeviceAndAuthenticatesOnTheNextInAStartOfItsOwn()
        {
            using var world = new EndToEnd();
            // Both steps share this world's controller. Each uses a new UI port and data folder,
            // so the second device has no client state from the first.
            foreach (var step in new[] { "registration", "authentication" })
            {
                var port = StartTests.FreePort();
                var args = new[] { "client", "--data", StartTests.NewDataFolder(), "--ui-port", port.ToString(), "--driver-port", world.DriverPort.ToString() };
                // The second start is a process of its own, which has the key only from the key file.
                using var process = step == "registration" ? null
                    : Process.Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Shared.dll") }.Concat(args));
                // The registration step runs Program.Main on a thread of this test process; the
                // authentication step runs in the child process started above.
                if (process == null) StartTests.Start(args);
                using var ui = new JsonRpcLineClient(port);
                world.CreateProfile(ui);
                ui.CallWhenPending("loginCredentials", new { username = "gina", password = "gina-password", rememberMe = false });
                ui.WaitFor("setModel", m => (string)m["login"]?["loginView"]?["type"] == "mfaFido2");
                // An empty loginOtp answers the FIDO2 challenge with no PIN.
                ui.CallWhenPending("loginOtp", new { });
                Assert.Equal("gina", (string)ui.WaitFor("setModel", m => (string)m["view"] == "connecting")["sessionDetails"]["username"]);
                // The step name appears in the controller's log line, so registration must come
                // first and authentication second.
                world.Controller.WaitForLine($"FIDO2 {step} challenge for 'gina'");
                world.Controller.WaitForLine("on-boarding (Fido2) of 'gina': passed");
            }
        }

        [Fact]
        public void SecurityKeyThatNeedsAPinAsksForItAndSignsIn()
        {
            using var world = new EndToEnd();
            // A sign-in on a second device takes a new challenge, so the first device's answer is refused.
            var port = StartTests.FreePort();
            // The first device runs in this process with its own data folder; the second comes
            // from world.Start.
            StartTests.Start("client", "--data", StartTests.NewDataFolder(), "--ui-port", port.ToString(), "--driver-port", world.DriverPort.ToString());
            using var first = new JsonRpcLineClient(port);
            using var ui = world.Start("client");
            // Both devices reach the FIDO2 view before either of them answers, so the second
            // device's challenge already exists when the first answer arrives.
            foreach (var device in new[] { first, ui })
            {
                world.CreateProfile(device);
                device.CallWhenPending("loginCredentials", new { username = "hank", password = "hank-password", rememberMe = false });
                device.WaitFor("setModel", m => (string)m["login"]?["loginView"]?["type"] == "mfaFido2");
            }
            foreach (var device in new[] { first, ui })
            {
                device.CallWhenPending("loginOtp", new { });
                // This key asks for a PIN before it answers, so each device sees the PIN view and
                // then sends the PIN.
                device.WaitFor("setModel", m => (string)m["login"]?["loginView"]?["type"] == "mfaFido2Pin");
                device.CallWhenPending("loginOtp", new { pin = "1234" });
            }
            // Only the first device is refused; the second signs in.
            var refused = first.WaitFor("setModel", m => m["login"]?["loginView"]?["externalErrorMessage"] != null);
            Assert.Equal("Additional authentication failed.", (string)refused["login"]["loginView"]["externalErrorMessage"]);
            Assert.Equal("hank", (string)ui.WaitFor("setModel", m => (string)m["view"] == "connecting")["sessionDetails"]["username"]);
        }

        [Fact]
        public void SamlSignInThroughTheBrowserAndTheLoopbackServer()
        {
            using var world = new EndToEnd();
            using var ui = world.Start("client");
            Assert.Equal("saml", (string)world.CreateProfile(ui, "saml")["login"]["loginView"]["type"]);

            // The client logs the identity provider's address instead of opening a browser, and
            // WaitForUrl picks it up by its prefix.
            ui.CallWhenPending("loginSaml", new[] { false });
            var page = Browse(world, ClientLog.WaitForUrl($"https://127.0.0.1:{world.ControllerPort}/saml/saml?"));
            Assert.Contains("You are signed in.", page);
            Assert.Equal("sam", (string)ui.WaitFor("setModel", m => (string)m["view"] == "connecting")["sessionDetails"]["username"]);
        }

        [Fact]
        public void ASamlResponseTheControllerRejectsShowsTheError()
        {
            using var world = new EndToEnd();
            using var ui = world.Start("client");
            world.CreateProfile(ui, "saml");

            ui.CallWhenPending("loginSaml", new[] { false });
            var url = ClientLog.WaitForUrl($"https://127.0.0.1:{world.ControllerPort}/saml/saml?");
            // The identity provider's address carries the client's loopback URL URL-encoded in
            // redirect_uri. It is decoded so a forged SAMLResponse can go straight to the loopback
            // server.
            var loopback = WebUtility.UrlDecode(Regex.Match(url, "redirect_uri=([^&]+)").Groups[1].Value);
            using (var http = new HttpClient())
            {
                // The loopback page reads the same whether or not the controller accepts the
                // response, so the failure shows only in the model below.
                Assert.Contains("You are signed in.", http.GetStringAsync(loopback + "?SAMLResponse=forged").Result);
            }

            var failed = ui.WaitFor("setModel", m => m["login"]?["loginView"]?["externalErrorMessage"] != null);
            Assert.Equal("Sign-in through the identity provider failed.", (string)failed["login"]["loginView"]["externalErrorMessage"]);
        }

        [Fact]
        public void AutoSamlRenewsARevokedClaimsTokenWithoutAPrompt()
        {
            using var world = new EndToEnd();
            // After a delay of one second, the gateway sends Site A a token-revocation call with
            // no time left.
            world.StartGateway(@"{""sites"": {""Site A"": {""calls"": [{""method"": ""token-revocation"", ""delaySeconds"": 1,
                ""params"": {""id"": ""$claimsTokenId"", ""reason"": ""Signed out at the identity provider"", ""timeLeft"": 0}}]}}}");
            using var ui = world.Start("client");
            world.CreateProfile(ui, "saml");
            // Auto SAML is switched on before the first sign-in, so a renewal needs no loginSaml
            // call.
            ui.Call("setAutoSaml", new[] { true });
            ui.CallWhenPending("loginSaml", new[] { false });
            var identityProvider = $"https://127.0.0.1:{world.ControllerPort}/saml/saml?";
            Browse(world, ClientLog.WaitForUrl(identityProvider));
            ui.WaitFor("setModel", m => (string)m["view"] == "connecting");

            // The revocation makes the client open the identity provider again by itself.
            // WaitForUrl skips the address the first call took, so this call returns the new
            // launch.
            Browse(world, ClientLog.WaitForUrl(identityProvider));
            world.Controller.WaitForLine("renewing for 'sam'");
            world.Controller.WaitForLine("'sam' signed in");
        }

        /// <summary>
        /// What the browser does: the identity provider's page (trusting the controller's CA), then its redirect to
        /// the client's loopback server; the loopback page is returned.
        /// </summary>
        private static string Browse(EndToEnd world, string url)
        {
            // Only this handler trusts the controller's CA, which is read from the controller's
            // state folder.
            var ca = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(world.ControllerState, "ca.pem")));
            // Redirects are not followed automatically, so the identity provider's reply can be
            // checked as a 302 before its Location is fetched.
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                ServerCertificateCustomValidationCallback = (_, certificate, chain, _) =>
                {
                    // Only the controller's CA counts as a root and revocation checks are off, so
                    // the chain builds or fails on that one certificate alone.
                    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    chain.ChainPolicy.CustomTrustStore.Add(ca);
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    return chain.Build(certificate);
                }
            };
            using var http = new HttpClient(handler);
            var redirect = http.GetAsync(url).Result;
            Assert.Equal(HttpStatusCode.Found, redirect.StatusCode);
            // The Location is the client's loopback address, fetched with the same client.
            return http.GetStringAsync(redirect.Headers.Location).Result;
        }

        /// <summary>
        /// A client-authentication certificate (issued by a test CA, with a SAN) in the user's personal store for
        /// the test's lifetime.
        /// </summary>
        internal sealed class StoredCertificate : IDisposable
        {
            public X509Certificate2 Certificate { get; }

            /// <summary>
            /// Issues the certificate and adds it to the current user's personal store; Dispose
            /// removes it by thumbprint.
            /// </summary>
            public StoredCertificate(string subject)
            {
                Certificate = Issue(subject);
                using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(Certificate);
            }

            /// <summary>
            /// Puts nothing in a store, unlike the constructor.
            /// </summary>
            public static X509Certificate2 Issue(string subject)
            {
                // Each call makes a new throwaway CA, so certificates from two calls have
                // different issuers.
                var ca = new TestCertificates().Ca;
                using var key = RSA.Create(2048);
                var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                // The first comma-separated part of the subject must begin with the three
                // characters CN=. For example, "CN=x, O=Example" gives the DNS name x.example.
                san.AddDnsName(subject.Split(',')[0].Substring(3) + ".example");
                request.CertificateExtensions.Add(san.Build());
                // Client-authentication extended key usage, not marked critical.
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
                using var issued = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30),
                    RandomNumberGenerator.GetBytes(8));
                // The round trip through PKCS#12 gives a certificate with its private key.
                // PersistKeySet keeps the key after the certificate is added to a store, and
                // Exportable lets a test export it again with a password.
                return X509CertificateLoader.LoadPkcs12(issued.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12, ""), "",
                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }

            public static void Remove(string thumbprint)
            {
                using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                // Removes every match; if nothing matches, nothing is removed.
                store.RemoveRange(store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false));
            }

            public void Dispose() => Remove(Certificate.Thumbprint);
        }
    }
}
