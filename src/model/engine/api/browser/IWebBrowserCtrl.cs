using dramevel.nw.nwbc.model.types;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace dramevel.nw.nwbc.model.engine.api.browser
{
    /// <summary>
    /// A browser control that a shell hosts.
    /// </summary>
    public interface IWebBrowserCtrl : IDisposable, INotifyPropertyChanged
    {
        string BrowserEngine { get; }

        bool Busy { get; }

        bool CanGoBack { get; }

        /// <summary>
        /// The UI element of the browser: a WPF element or a Windows Forms control.
        /// </summary>
        object Control { get; }

        string DocumentTitle { get; }

        double DpiScaleFactor { get; set; }

        bool EnableElementEvents { get; set; }

        FontSize FontSize { set; }

        bool IgnoreScriptErrors { get; set; }

        string LocationUrl { get; }

        /// <summary>
        /// The control of the page that opened this one, or null.
        /// </summary>
        IWebBrowserCtrl Opener { get; set; }

        int OpticalZoom { get; set; }

        WebBrowserReadyState ReadyState { get; }

        SecurityEncryptionLevel SecurityLevel { get; }

        void Back();

        IJavascriptResponse EvaluateScript(string name, object[] parameters);

        void ExecuteScript(string script);

        Task<string> GetDocumentTextAsync();

        IJavascriptResponse InvokeJsObjectMethod(object jsObject, string methodName, object[] methodParams);

        void Navigate(string urlString);

        void Navigate(INavigateData navData);

        void Refresh(bool completely);

        void SetExternal(object windowExternal);

        void Stop();

        /// <summary>
        /// Asks the page whether it may be left; the callback gets the answer.
        /// </summary>
        void TryLeavePage(Action<bool> completedCallback);

        event EventHandler<IBasicAuthenticationRequestedEventArgs> BasicAuthenticationRequested;

        event EventHandler<ICancellableEventArgs> Closing;

        event EventHandler<IDomContentLoadedEventArgs> DomContentLoaded;

        event EventHandler<IWebResourceEventArgs> FaviconUrlChanged;

        event EventHandler<IFileDownloadEventArgs> FileDownload;

        event EventHandler<IWebResourceEventArgs> NavigationCompleted;

        event EventHandler<INavigationFailedEventArgs> NavigationFailed;

        event EventHandler<INavigationStartingEventArgs> NavigationStarting;

        event EventHandler<INewWindowRequestedEventArgs> NewWindowRequested;

        event EventHandler<IWebResourceEventArgs> ScriptObjectAvailable;

        event EventHandler<EventArgs> UserNewWindow;

        event EventHandler<IRefreshEventArgs> UserRefresh;

        event EventHandler<IResourceDownloadEventArgs> ResourceDownloadStarting;

        event EventHandler<IResourceDownloadEventArgs> ResourceDownloaded;
    }
}
