// A stand-in for the WebView2 browser control and Edge's runtime behind it, with only the members the
// launcher uses. It renders no page: it shows the current address in an editable address box. Setting
// Source, or entering an address, navigates: an absolute address becomes Source and completes with
// IsSuccess true, anything else completes with IsSuccess false.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2CreationProperties
    {
        public string? UserDataFolder { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

        public bool IsSuccess { get; }
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox address = new() { Dock = DockStyle.Top };
        private Uri? source;

        public WebView2()
        {
            Controls.Add(address);
            address.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter)
                    return;

                e.SuppressKeyPress = true;
                Navigate(Uri.TryCreate(address.Text, UriKind.Absolute, out Uri? entered) ? entered : null);
            };
        }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public CoreWebView2CreationProperties? CreationProperties { get; set; }

        public Uri? Source
        {
            get => source;
            set => Navigate(value is { IsAbsoluteUri: true } ? value : null);
        }

        public Task EnsureCoreWebView2Async() => Task.CompletedTask;

        private void Navigate(Uri? target)
        {
            if (target != null)
            {
                source = target;
                address.Text = target.AbsoluteUri;
            }

            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(target != null));
        }
    }
}
