// Stand-in for the browser engine that Mono's WebBrowser drives: Debian's Mono ships no engine
// for it. Mono loads this assembly (mono-webkit) when MONO_BROWSER_ENGINE=webkit. It renders
// nothing: Navigation.Go reports the load of the url it is given, and the document runs the
// scripts handed to InvokeScript in Jint. Members that Mono's WebBrowser does not call stay empty.
using System;
using System.Threading;
using Jint;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser, INavigation, IDocument
    {
        private string? _url;
        private Engine? _engine;

        public bool Load(IntPtr handle, int width, int height) => true;
        public bool Initialized => true;
        public IDocument? Document => _url == null ? null : this;
        public INavigation Navigation => this;
        public string? Url => _url;

        /// <summary>
        /// Fetches and draws nothing, unlike a real engine: the url is only recorded, and
        /// LoadStarted, LoadCommited and LoadFinished fire back to back in one posted callback on
        /// the caller's synchronization context.
        /// </summary>
        public void Go(string url)
        {
            // The load is reported after the caller's command has returned, as an engine would.
            SynchronizationContext.Current!.Post(_ =>
            {
                LoadStarted?.Invoke(this, new LoadStartedEventArgs(url, ""));
                _url = url;
                _engine = new Engine();
                LoadCommited?.Invoke(this, new LoadCommitedEventArgs(url));
                LoadFinished?.Invoke(this, new LoadFinishedEventArgs(url));
            }, null);
        }

        public void Go(string url, LoadFlags flags) => Go(url);

        /// <summary>
        /// Runs the script in a bare Jint engine made fresh at the last load, so unlike a browser's
        /// script context no window, document or page DOM is reachable from it; a result other than
        /// null or undefined comes back through Jint's ToString.
        /// </summary>
        public string? InvokeScript(string script)
        {
            var result = _engine!.Evaluate(script);
            return result.IsNull() || result.IsUndefined() ? null : result.ToString();
        }

        public void Shutdown() { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void Activate() { }
        public void Deactivate() { }
        public void Resize(int width, int height) { }
        public void Render(byte[] data) { }
        public void Render(string html) { }
        public void Render(string html, string uri, string contentType) { }
        public void ExecuteScript(string script) { }
        public IWindow? Window => null;
        public bool Offline { get; set; }

        public event NodeEventHandler? KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown,
            MouseEnter, MouseLeave, MouseMove, MouseUp, Click, DoubleClick, MouseOver, OnFocus, OnBlur;
        public event EventHandler? Focus, LoadStopped;
        public event CreateNewWindowEventHandler? CreateNewWindow;
        public event AlertEventHandler? Alert;
        public event LoadStartedEventHandler? LoadStarted;
        public event LoadCommitedEventHandler? LoadCommited;
        public event ProgressChangedEventHandler? ProgressChanged;
        public event LoadFinishedEventHandler? LoadFinished;
        public event StatusChangedEventHandler? StatusChanged;
        public event SecurityChangedEventHandler? SecurityChanged;
        public event ContextMenuEventHandler? ContextMenuShown;
        public event NavigationRequestedEventHandler? NavigationRequested;

        // INavigation
        public bool Back() => false;
        public bool Forward() => false;
        public void Home() { }
        public void Reload() { }
        public void Reload(ReloadOption option) { }
        public void Stop() { }
        public void Go(int index) { }
        public void Go(int index, bool relative) { }
        public bool CanGoBack => false;
        public bool CanGoForward => false;
        public int HistoryCount => 0;

        // IDocument
        public IAttribute? CreateAttribute(string name) => null;
        public IElement? CreateElement(string tagName) => null;
        public IElement? GetElementById(string id) => null;
        public IElement? GetElement(int x, int y) => null;
        public IElementCollection? GetElementsByTagName(string id) => null;
        public void Write(string text) { }
        public IElement? Active => null;
        public string? ActiveLinkColor { get; set; }
        public IElementCollection? Anchors => null;
        public IElementCollection? Applets => null;
        public string? Background { get; set; }
        public string? BackColor { get; set; }
        public IElement? Body => null;
        public string? Charset { get; set; }
        public string? Cookie { get; set; }
        public IElement? DocumentElement => null;
        public IDocumentType? DocType => null;
        public string? Domain => null;
        public string? ForeColor { get; set; }
        public IElementCollection? Forms => null;
        public IElementCollection? Images => null;
        public IDOMImplementation? Implementation => null;
        public string? LinkColor { get; set; }
        public IElementCollection? Links => null;
        public IStylesheetList? Stylesheets => null;
        public string? Title { get; set; }
        public string? VisitedLinkColor { get; set; }

        // INode
        public INode? InsertBefore(INode newChild, INode refChild) => null;
        public INode? ReplaceChild(INode newChild, INode oldChild) => null;
        public INode? RemoveChild(INode child) => null;
        public INode? AppendChild(INode child) => null;
        public void FireEvent(string eventName) { }
        public void AttachEventHandler(string eventName, EventHandler handler) { }
        public void DetachEventHandler(string eventName, EventHandler handler) { }
        public void AttachEventHandler(string eventName, Delegate handler) { }
        public void DetachEventHandler(string eventName, Delegate handler) { }
        public IAttributeCollection? Attributes => null;
        public INodeList? ChildNodes => null;
        public INode? FirstChild => null;
        public INode? LastChild => null;
        public string? LocalName => null;
        public INode? Next => null;
        public IDocument? Owner => null;
        public INode? Parent => null;
        public INode? Previous => null;
        public NodeType Type => NodeType.Document;
        public string? Value { get; set; }
        public IntPtr AccessibleObject => IntPtr.Zero;
    }
}
