using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Server;
using Shared.Http.Server.Factory;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Prompts of a SAML provider. A new SAML response is obtained in the browser: a loopback
    /// HTTP server waits for it, and the browser is opened at the provider's RedirectUrl with the
    /// server's address as redirect_uri.
    /// </summary>
    public class SamlHandler : ProviderHandler
    {
        private readonly SamlProvider _provider;
        private readonly ActionCenter _actionCenter;
        private HttpServer _server;

        public SamlHandler(SamlProvider provider, ActionCenter actionCenter) : base(provider)
        {
            _provider = provider;
            _actionCenter = actionCenter;
        }

        public override RenewUserAction CreateRenewAction()
        {
            return new RenewSamlTokenAction(_provider.DisplayName);
        }

        public override IUserAction CreateEnterPasswordAction(string actionIdentifier, string message,
            RemedyProperties remedyProperties)
        {
            return new EnterPasswordSamlAction(actionIdentifier, _provider.DisplayName, message, remedyProperties);
        }

        /// <summary>
        /// Returns once the browser is opened; onDone runs when the SAML response has arrived and
        /// is in the provider's Token. Throws ErrorMessageException when the loopback server cannot
        /// be started.
        /// </summary>
        public override void RenewToken(System.Action onDone)
        {
            CleanUp();
            _provider.Token = null;

            int port;
            try
            {
                port = FindFreeLoopbackPort();
                _server = HttpServerFactory.CreateServer(port, new SamlResponseExecutor(samlResponse =>
                {
                    _provider.Token = samlResponse;
                    onDone();
                }), "SamlServer");
                _server.Start();
            }
            catch (Exception e) when (e is IOException || e is SocketException)
            {
                Log.Error($"SAML response server could not be started. Reason: {e.Message}");
                CleanUp();
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }

            var redirectUri = WebUtility.UrlEncode($"http://127.0.0.1:{port}/");
            var separator = (_provider.RedirectUrl ?? "").Contains("?") ? "&" : "?";
            var url = $"{_provider.RedirectUrl}{separator}redirect_uri={redirectUri}";
            Log.Info($"Opening the browser for SAML sign-in at '{_provider.Name}'.");
            _actionCenter.Launch(url, _provider.DisplayName);
        }

        public override void CleanUp()
        {
            _server?.Dispose();
            _server = null;
        }

        private static int FindFreeLoopbackPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
