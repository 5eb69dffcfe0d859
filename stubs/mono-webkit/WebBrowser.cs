// Stand-in for the browser engine that Mono's System.Windows.Forms.WebBrowser loads when
// MONO_BROWSER_ENGINE=webkit is set. It draws nothing: Navigation.Go fetches the address with
// System.Net.WebRequest and raises the load events, so that Navigating, DocumentCompleted, Url
// and DocumentText work. It is not part of Navigateur.
using System;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser
    {
        private string adresse;
        private string texte;
        private INavigation navigation;
        private IDocument document;

        public WebBrowser()
        {
            navigation = (INavigation)new Reponses(typeof(INavigation), this).GetTransparentProxy();
            document = (IDocument)new Reponses(typeof(IDocument), this).GetTransparentProxy();
        }

        // Charge la page de façon synchrone et prévient Mono comme le ferait un vrai moteur.
        private void Aller(string url)
        {
            LoadStarted?.Invoke(this, new LoadStartedEventArgs(url, null));
            // Unlike Mono's Gecko engine, which loads in the background and reports progress and
            // status, this stub fetches the page synchronously inside Go with WebRequest. It
            // raises no ProgressChanged or StatusChanged event, and a failing request throws out
            // of Go.
            using (WebResponse reponse = WebRequest.Create(url).GetResponse())
            using (StreamReader lecteur = new StreamReader(reponse.GetResponseStream()))
            {
                texte = lecteur.ReadToEnd();
                adresse = reponse.ResponseUri.AbsoluteUri;
            }
            LoadCommited?.Invoke(this, new LoadCommitedEventArgs(adresse));
            LoadFinished?.Invoke(this, new LoadFinishedEventArgs(adresse));
        }

        // Répond aux seuls membres de INavigation, IDocument et IElement que Mono appelle.
        private class Reponses : RealProxy
        {
            private WebBrowser navigateur;

            public Reponses(Type type, WebBrowser navigateur) : base(type)
            {
                this.navigateur = navigateur;
            }

            public override IMessage Invoke(IMessage message)
            {
                IMethodCallMessage appel = (IMethodCallMessage)message;
                object retour = null;
                if (appel.MethodName == "Go" && appel.ArgCount == 1 && appel.GetArg(0) is string)
                    navigateur.Aller((string)appel.GetArg(0));
                else if (appel.MethodName == "get_Url")
                    retour = navigateur.adresse;
                else if (appel.MethodName == "get_DocumentElement")
                    retour = new Reponses(typeof(IElement), navigateur).GetTransparentProxy();
                else if (appel.MethodName == "get_OuterHTML")
                    retour = navigateur.texte;
                // Mono appelle Reload chaque fois qu'une boîte modale désactive la fenêtre : rien à faire.
                else if (appel.MethodName != "Reload")
                    return new ReturnMessage(new NotSupportedException(appel.MethodName), appel);
                return new ReturnMessage(retour, null, 0, appel.LogicalCallContext, appel);
            }
        }

        /// <summary>
        /// In this stub, Load accepts the handle and size but creates no view and never draws.
        /// Mono's Gecko engine embeds a rendered browser in that handle.
        /// </summary>
        public bool Load(IntPtr handle, int width, int height) => true;
        public void Shutdown() { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void Activate() { }
        public void Deactivate() { }
        public void Resize(int width, int height) { }
        public void Render(byte[] data) => throw new NotSupportedException();
        public void Render(string html) => throw new NotSupportedException();
        public void Render(string html, string uri, string contentType) => throw new NotSupportedException();
        public void ExecuteScript(string script) => throw new NotSupportedException();
        public bool Initialized => true;
        public IWindow Window => throw new NotSupportedException();
        public IDocument Document => texte == null ? null : document;
        public bool Offline { get; set; }
        public INavigation Navigation => navigation;

        public event NodeEventHandler KeyDown;
        public event NodeEventHandler KeyPress;
        public event NodeEventHandler KeyUp;
        public event NodeEventHandler MouseClick;
        public event NodeEventHandler MouseDoubleClick;
        public event NodeEventHandler MouseDown;
        public event NodeEventHandler MouseEnter;
        public event NodeEventHandler MouseLeave;
        public event NodeEventHandler MouseMove;
        public event NodeEventHandler MouseUp;
        public event EventHandler Focus;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event AlertEventHandler Alert;
        public event LoadStartedEventHandler LoadStarted;
        public event LoadCommitedEventHandler LoadCommited;
        public event ProgressChangedEventHandler ProgressChanged;
        public event LoadFinishedEventHandler LoadFinished;
        public event StatusChangedEventHandler StatusChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event ContextMenuEventHandler ContextMenuShown;
        public event NavigationRequestedEventHandler NavigationRequested;
    }
}
