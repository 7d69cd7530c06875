/*
 * Hosts the Global Blue web app in a WebView2 inside a modal WPF window and drives one tax-free
 * issue per call. The Loaded event starts core creation, and initialization then registers this
 * object for page script and navigates to the configured URL. The first time the DOM loads,
 * localStorage is cleared and the issue request is posted, along with a new session token. Later
 * calls post straight away because the page is already loaded. The page reports progress through
 * ReceiveEvent, which updates the shared fields and hides the window, ending ShowDialog in
 * IssueTaxFree. Closing only hides the window, so the same instance serves every call.
 */
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using RalnoRa.Framework;
using RalnoRa.Library;
using RalnoRa.TaxFree.Common;
using RalnoRa.TaxFree.GlobalBlue.Responses;
using RalnoRa.Utils;
namespace RalnoRa.TaxFree.GlobalBlue
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("C8D52033-CAF0-4EAC-8FDC-1A7EED28F004")]
    public partial class GlobalBlueFormView : Window, IGlobalBlueWebViewScriptingObject, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Cleared at the start of each IssueTaxFree and filled by a failed post, a failed first
        /// load or an error event from the page.
        /// </summary>
        public string ErrorMessage { get => errorMessage; }
        public string NumericDocIdentifier { get; private set; } = string.Empty;
        public decimal TotalGrossAmount { get; private set; } = default;
        /// <summary>
        /// These two flags are bound to the view and swap together only when the page reports its
        /// UI has loaded.
        /// </summary>
        public bool LoadingSpinnerVisible { get; set; } = true;
        public bool WebView2Visible { get; set; } = false;

        private GlobalBlueSettings settings;
        private IssueModel.TaxFreeIssueRequest taxFreeIssueRequest;
        /// <summary>
        /// Becomes true only on the issuing_end status, and this is what IssueTaxFree returns.
        /// </summary>
        private bool taxFreeWasIssued = false;
        private string errorMessage;
        /// <summary>
        /// False between the issuing_start and issuing_end statuses, which makes Window_Closing
        /// ignore the user's close.
        /// </summary>
        private bool canCloseForm = true;
        /// <summary>
        /// Decides who posts the form: the DOMContentLoaded handler on the first load, IssueTaxFree
        /// on every later call.
        /// </summary>
        private bool isFirstLoad = true;

        internal GlobalBlueFormView(GlobalBlueSettings settings)
        {
            InitializeComponent();
            this.settings = settings;

            // Loaded only starts core creation; the rest of the setup runs in the
            // InitializationCompleted handler.
            WebView2.Loaded += InitializeWebViewAsync;
            WebView2.CoreWebView2InitializationCompleted += WebView2_CoreWebView2InitializationCompleted;
        }

        internal async void InitializeWebViewAsync(object sender, RoutedEventArgs eventArgs)
        {
            await WebView2.EnsureCoreWebView2Async();
        }

        private async void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // A navigation resets the page's script context, so the bridge function is injected
            // again after every navigation; it forwards page events as a JSON string to
            // ReceiveEvent.
            await WebView2.CoreWebView2.ExecuteScriptAsync(@"function JSB_SendEvent(data){window.chrome.webview.hostObjects.GlobalBlueFormView.ReceiveEvent(JSON.stringify(data));}");
        }

        private void WebView2_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                WebView2.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                WebView2.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                WebView2.CoreWebView2.Settings.AreDevToolsEnabled = false;

                // This name has to match the hostObjects name used in the injected JSB_SendEvent
                // script.
                WebView2.CoreWebView2.AddHostObjectToScript("GlobalBlueFormView", this);
                WebView2.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                WebView2.CoreWebView2.DOMContentLoaded += CoreWebView2_DOMContentLoaded;

                // The issue form is posted only after this page's DOM has loaded.
                WebView2.CoreWebView2.Navigate(settings.WebUrl);
            }
            else
            {
                RalnoRa.Utils.Log.Write(e.InitializationException);
            }
        }

        private async void CoreWebView2_DOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e)
        {
            var view = sender as Microsoft.Web.WebView2.Wpf.WebView2;

            if (view?.CoreWebView2.Source == "about:blank")
                return;

            try
            {
                // Unhooked before any await, so the storage clearing and the first post run once
                // and the page that the post returns does not post again.
                WebView2.CoreWebView2.DOMContentLoaded -= CoreWebView2_DOMContentLoaded;
                await WebView2.CoreWebView2.ExecuteScriptAsync("window.localStorage.clear();");

                if (isFirstLoad)
                {
                    isFirstLoad = false;
                    // IssueTaxFree skips posting while isFirstLoad is true, so the first post
                    // happens here; a token failure thrown by PostForm lands in the catch below.
                    PostForm();
                }
            }
            catch (Exception ex)
            {
                // The dialog is hidden with the error kept for ErrorMessage, so the caller is told.
                Console.WriteLine(ex.Message);
                errorMessage = ex.Message;
                Hide();
            }
        }

        /// <summary>
        /// Resets all per-call state, posts when the page is already loaded, then blocks in
        /// ShowDialog until an event or the close handler hides the window.
        /// </summary>
        internal bool IssueTaxFree(GlobalBlueSettings settings, IssueModel.TaxFreeIssueRequest taxFreeIssueRequest)
        {
            canCloseForm = true;
            taxFreeWasIssued = false;
            NumericDocIdentifier = string.Empty;
            TotalGrossAmount = decimal.Zero;
            this.settings = settings;
            this.taxFreeIssueRequest = taxFreeIssueRequest;
            errorMessage = string.Empty;
            if (!isFirstLoad)
            {
                try
                {
                    PostForm();
                }
                catch (Exception ex)
                {
                    // A failed post, such as a refused sign-in, returns its error without the dialog.
                    errorMessage = ex.Message;
                    return false;
                }
            }
            ShowDialog();

            return taxFreeWasIssued;
        }

        private Dictionary<string, string> PrepareAutoLoginContent(IssueModel.TaxFreeIssueRequest taxFreeIssueRequest)
        {
            GlobalBlueClient globalBlueClient = new GlobalBlueClient(settings);

            // A new session token is requested for every post; a failed sign-in throws its error.
            var token = globalBlueClient.GetToken();
            // The thrown message reaches ErrorMessage through the catch in IssueTaxFree or in the
            // DOMContentLoaded handler.
            if (!token.Success) throw new InvalidOperationException(token.GetErrorMessage());
            Dictionary<string, string> content = new Dictionary<string, string>
            {
                {"sessiontoken", token.ResponseData.Token},
                {"action", "issue"},
                {"application", "integra"},
                {"language", "pt"},
                {"shellmode", "true"},
                {"version", "1.0"}
            };

            var issueModelJson = Utils.SanitizeIssueModelJSON(JsonConvert.SerializeObject(taxFreeIssueRequest));
            // The model is percent-encoded because it travels in a form-urlencoded body, whereas
            // the fixed values above are added as they are.
            issueModelJson = Uri.EscapeDataString(issueModelJson);
            content.Add("issuemodel", issueModelJson);
            return content;
        }

        private void PostForm()
        {
            Dictionary<string, string> content = PrepareAutoLoginContent(taxFreeIssueRequest);
            string url = settings.WebUrl + (settings.WebUrl.EndsWith("/") ? "integra" : "/integra");

            var tc = new System.Text.StringBuilder();
            foreach (var kvp in content)
            {
                // The pairs are joined as key=value separated by "&", giving for example
                // "sessiontoken=...&action=issue&...".
                if (tc.Length > 0)
                {
                    tc.Append("&");
                }

                tc.Append(kvp.Key).Append("=").Append(kvp.Value);
            }

            System.IO.MemoryStream mm = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(tc.ToString()));
            // A POST navigation carries the sign-in values in the request body instead of the URL.
            var req = WebView2.CoreWebView2.Environment.CreateWebResourceRequest(url, "POST", mm, "Content-Type: application/x-www-form-urlencoded");
            WebView2.CoreWebView2.NavigateWithWebResourceRequest(req);
        }

        /// <summary>
        /// Called from page script through the host object registered under "GlobalBlueFormView".
        /// </summary>
        public void ReceiveEvent(string data)
        {
            OnReceivedEvent(data);
        }

        internal void OnReceivedEvent(string rawjson)
        {
            // CurrentDispatcher belongs to the calling thread, and Invoke runs the handler
            // synchronously on it.
            Dispatcher.CurrentDispatcher.Invoke(() =>
            {
                var jsonObject = JObject.Parse(rawjson);
                // The Type field selects the branch, and event types not listed below are ignored.
                var eventType = jsonObject["Type"].ToString();
                if (eventType == "EvtPdfPrint")
                {
                    try
                    {
                        var data = JsonConvert.DeserializeObject<EvtPdfPrintResponse>(jsonObject["Data"].ToString());
                        NumericDocIdentifier = data.numericDocIdentifier;
                        TotalGrossAmount = data.totalGrossAmount;
                        // The window is hidden before printing, so a print error appears as a
                        // message box while the document identifier and amount are already set.
                        Hide();
                        var printerName = Common.Utils.GetPrinterName();
                        Utils.PrintTFCoupon(printerName, data.content, data.mimeType);
                    }
                    catch (Exception ex)
                    {
                        MessageDispatcher.ViewMessage(ViewMessageImage.Error, "Erro", $"Ocorreu um erro ao tentar imprimir o TaxFree:\n{ex.Message}");
                    }
                }
                else if (eventType == "EvtIC2IssueDataValidationSuccess")
                {
                    // A successful validation needs no action.
                    return;
                }
                else if (eventType == "EvtIC2ActionStatus")
                {
                    var data = JsonConvert.DeserializeObject<EvtIC2ActionStatusResponse>(jsonObject["Data"].ToString());

                    // These two statuses bracket the actual issue: closing is blocked in between,
                    // and only the end status marks success.
                    if (data.status == "issuing_start")
                    {
                        canCloseForm = false;
                    }
                    else if (data.status == "issuing_end")
                    {
                        canCloseForm = true;
                        taxFreeWasIssued = true;
                    }
                }
                else if (eventType == "EvtWebAppError")
                {
                    var data = JsonConvert.DeserializeObject<EvtWebAppErrorResponse>(jsonObject["Data"].ToString());
                    // Hiding ends ShowDialog, so IssueTaxFree returns false here unless
                    // issuing_end arrived earlier.
                    errorMessage = data.Message;

                    Hide();
                }
                else if (eventType == "EvtIC2ActionErrorResponse")
                {
                    var data = JsonConvert.DeserializeObject<EvtIC2ActionErrorResponseData>(jsonObject["Data"].ToString());
                    // Hides the window and keeps the action response as text for ErrorMessage.
                    errorMessage = data.actionResponse.ToString();
                    Hide();
                }
                else if (eventType == "EvtIC2UILoadAfterCacheUpdate")
                {
                    // Swaps the spinner for the web view once the page reports that its UI has
                    // loaded.
                    LoadingSpinnerVisible = false;
                    WebView2Visible = true;
                    RaisePropertyChanged(nameof(LoadingSpinnerVisible));
                    RaisePropertyChanged(nameof(WebView2Visible));
                }
            });
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The close is always cancelled so the window can be shown again by later calls; it is
            // only hidden when no issue is in progress.
            e.Cancel = true;
            if (canCloseForm)
            {
                Hide();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies bindings that the named property changed; raised by hand because the properties
        /// are auto-implemented.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
