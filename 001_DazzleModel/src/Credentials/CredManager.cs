/*
 * Keeps one store's credentials in memory and sends the store's XML requests with them.
 * ProxyRequest posts the body after WithCredentials fills its first empty Credentials element:
 * typed credentials come first, and when there are none and single sign-on is on, the logged-on
 * user's come from SingleSignOnService. PromptUser and PromptForNewPassword gather input through a
 * small modal WPF dialog built by Ask. The password change is itself sent through ProxyRequest, so
 * it carries the old password the same way. ScrubCredentials and Dispose drop what was kept.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Dazzle.Model;
using Obrotro.SingleSignOn;

namespace Dazzle.Credentials
{
    /// <summary>
    /// Flags: a store's allowed types combine, and PromptUser checks only the Credentials bit.
    /// </summary>
    [Flags]
    public enum CredentialType
    {
        NoUser = 0,
        Credentials = 0x1,
        Smartcard = 0x2,
        Integrated = 0x4
    }

    public enum ChangePasswordMethod
    {
        None,
        Proxy,
        DirectWithFallback,
        DirectOnly
    }

    public enum SSOMode
    {
        SSOff,
        SSOn
    }

    public enum CallType
    {
        Enumeration
    }

    public class Request
    {
        public Request(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }

        /// <summary>
        /// The request body; an empty Credentials element marks where the credentials go.
        /// </summary>
        public string StringContent { get; set; }
    }

    public class Response
    {
        public Response(byte[] content)
        {
            Content = content;
        }

        public byte[] Content { get; private set; }
    }

    /// <summary>
    /// A single sign-on request that could not be made, with the server's error headers if it
    /// answered.
    /// </summary>
    public class PnaSSOnException : Exception
    {
        /// <summary>
        /// wasNoCredentials is true when the single sign-on service gave no credentials, and
        /// errorHeaders is then empty.
        /// </summary>
        public PnaSSOnException(string message, bool wasNoCredentials, WebHeaderCollection errorHeaders)
            : base(message)
        {
            WasNoCredentials = wasNoCredentials;
            ErrorHeaders = errorHeaders;
        }

        public bool WasNoCredentials { get; private set; }
        public WebHeaderCollection ErrorHeaders { get; private set; }
    }

    /// <summary>
    /// A store's credentials and the requests made with them.
    /// </summary>
    public interface ICredManager : IDisposable
    {
        CredentialType CredentialType { get; }
        SSOMode SSOMode { get; set; }
        string UserName { get; }
        Response ProxyRequest(CallType callType, Request request);
        bool IsValidFor(Uri enumerationUrl);
        void ScrubCredentials(bool forgetSaved, bool keepUsername);
        CredChangeStatus PromptUser();
        CredChangeStatus PromptForNewPassword();
    }

    /// <summary>
    /// Holds the credentials for one store: those the user typed, or with single sign-on those of
    /// the logged-on user, which the single sign-on service hands over for each request. A request
    /// gets them where its body holds an empty Credentials element.
    /// </summary>
    public class CredManager : ICredManager
    {
        readonly string storeName;
        readonly Uri enumerationUrl;
        readonly CredentialType allowedCredTypes;
        readonly ChangePasswordMethod changePasswordMethod;
        readonly Uri changePasswordUrl;
        /// <summary>
        /// Null until PromptUser supplies credentials, and again after ScrubCredentials; while
        /// null, requests fall back to single sign-on or go without credentials.
        /// </summary>
        NetworkCredential credentials;
        /// <summary>
        /// Kept apart from credentials so that it can outlive a scrub and prefill the next prompt;
        /// it is set from the credentials last sent or typed.
        /// </summary>
        string userName;

        CredManager(string storeName, Uri enumerationUrl, CredentialType allowedCredTypes,
            ChangePasswordMethod changePasswordMethod, Uri changePasswordUrl)
        {
            this.storeName = storeName;
            this.enumerationUrl = enumerationUrl;
            this.allowedCredTypes = allowedCredTypes;
            this.changePasswordMethod = changePasswordMethod;
            this.changePasswordUrl = changePasswordUrl;
        }

        /// <summary>
        /// Credentials are kept for this session only, so allowSavePassword keeps nothing more.
        /// </summary>
        public static ICredManager GetForStore(string id, string farmName, Uri enumerationUrl, CredentialType allowedCredTypes,
            CallType callType, ChangePasswordMethod changePasswordMethod, Uri changePasswordUrl, bool allowSavePassword, bool allowSSO)
        {
            // farmName names the store when given, else id; SSOMode starts from allowSSO and is
            // turned off once the user types credentials.
            return new CredManager(farmName ?? id, enumerationUrl, allowedCredTypes, changePasswordMethod, changePasswordUrl)
            {
                SSOMode = allowSSO ? SSOMode.SSOn : SSOMode.SSOff
            };
        }

        /// <summary>
        /// Only typed credentials with a password count; single sign-on, which hands credentials
        /// over per request, reports NoUser.
        /// </summary>
        public CredentialType CredentialType => credentials != null && credentials.Password != null ? CredentialType.Credentials : CredentialType.NoUser;

        public SSOMode SSOMode { get; set; }

        public string UserName => userName;

        public bool IsValidFor(Uri url)
        {
            // Uses Uri equality, so the manager serves only the enumeration URL it was made for; a
            // null url matches only a null enumerationUrl.
            return url == enumerationUrl;
        }

        public void ScrubCredentials(bool forgetSaved, bool keepUsername)
        {
            // The user name survives when keepUsername is true, so PromptUser can prefill it.
            credentials = null;
            if (!keepUsername)
                userName = null;
        }

        /// <summary>
        /// Sends the request over HTTP with the credentials in it, or reads the file of a file: URL.
        /// </summary>
        public Response ProxyRequest(CallType callType, Request request)
        {
            var url = new Uri(request.Url);
            // A file: URL is read from disk as it is, with no credentials and no HTTP.
            if (url.IsFile)
                return new Response(File.ReadAllBytes(url.LocalPath));

            var web = (HttpWebRequest)WebRequest.Create(url);
            web.Method = "POST";
            web.ContentType = "text/xml; charset=utf-8";
            Utils.UpdateUserAgent(web, false);
            // Credentials are inserted before the body is encoded as UTF-8, and a null body is
            // sent as empty; GetResponse in ReadAll throws WebException for HTTP error statuses,
            // which PromptForNewPassword catches.
            byte[] body = Encoding.UTF8.GetBytes(WithCredentials(request.StringContent ?? ""));
            using (Stream stream = web.GetRequestStream())
                stream.Write(body, 0, body.Length);
            return new Response(ReadAll(web));
        }

        string WithCredentials(string body)
        {
            const string slot = "<Credentials/>";
            // The search is ordinal and fills only the first slot; a body without a slot is sent
            // unchanged, and single sign-on is not consulted for it.
            int at = body.IndexOf(slot, StringComparison.Ordinal);
            if (at < 0)
                return body;
            NetworkCredential used = credentials;
            // Typed credentials take precedence. Single sign-on is asked only when none are kept
            // and SSOMode is SSOn, and a null answer from it throws PnaSSOnException marked as no
            // credentials.
            if (used == null && SSOMode == SSOMode.SSOn)
            {
                used = SingleSignOnService.LogonCredentials();
                if (used == null)
                    throw new PnaSSOnException("No single sign-on credentials for " + storeName, true, new WebHeaderCollection());
            }
            // With single sign-on off and nothing typed, the empty slot is sent as it is.
            if (used == null)
                return body;
            // Records who the request was sent as, including a single sign-on user.
            userName = used.UserName;
            // Each value is escaped with SecurityElement.Escape, so a password a<b&c is sent as
            // a&lt;b&amp;c; the password travels as clear text inside the body.
            return body.Substring(0, at)
                + "<Credentials><UserName>" + SecurityElement.Escape(used.UserName) + "</UserName>"
                + "<Password encoding=\"cleartext\">" + SecurityElement.Escape(used.Password) + "</Password>"
                + "<Domain type=\"NT\">" + SecurityElement.Escape(used.Domain) + "</Domain></Credentials>"
                + body.Substring(at + slot.Length);
        }

        static byte[] ReadAll(WebRequest request)
        {
            using (WebResponse response = request.GetResponse())
            using (var content = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(content);
                return content.ToArray();
            }
        }

        /// <summary>
        /// Sends the request with the user's certificates for the server to take the smartcard's
        /// from.
        /// </summary>
        public static string SmartcardSendAndReceiver(Uri url, StringBuilder request)
        {
            var web = (HttpWebRequest)WebRequest.Create(url);
            web.Method = "POST";
            web.ContentType = "text/xml; charset=utf-8";
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // Every certificate in the user's personal store is attached to the request;
                // unlike ProxyRequest, no credentials slot or user agent is handled here.
                web.ClientCertificates.AddRange(store.Certificates);
            }
            byte[] body = Encoding.UTF8.GetBytes(request.ToString());
            using (Stream stream = web.GetRequestStream())
                stream.Write(body, 0, body.Length);
            return Encoding.UTF8.GetString(ReadAll(web));
        }

        public CredChangeStatus PromptUser()
        {
            // Without the Credentials bit in the allowed types, no dialog is shown.
            if ((allowedCredTypes & CredentialType.Credentials) == 0)
                return CredChangeStatus.NoSupportedAuthMethod;
            // The user name and domain are prefilled from before, while the password box always
            // starts empty.
            string[] answer = Ask(storeName, ("User name", false, userName), ("Password", true, null), ("Domain", false, credentials?.Domain));
            if (answer == null)
                return CredChangeStatus.Cancelled;
            credentials = new NetworkCredential(answer[0], answer[1], answer[2]);
            userName = answer[0];
            // Turning single sign-on off keeps a later scrub from falling back to the logged-on
            // user's credentials.
            SSOMode = SSOMode.SSOff;
            return CredChangeStatus.CredsSupplied;
        }

        /// <summary>
        /// Asks for a new password and has the store change it. This client cannot change a
        /// password at the domain itself, so where the store offers no way to, it asks for the
        /// user's credentials instead, and the user can give others or cancel.
        /// </summary>
        public CredChangeStatus PromptForNewPassword()
        {
            // Every case without a store route (None, DirectOnly, no URL), and every case without
            // kept credentials to change, falls back to asking for credentials.
            if (changePasswordMethod == ChangePasswordMethod.None || changePasswordMethod == ChangePasswordMethod.DirectOnly
                || changePasswordUrl == null || credentials == null)
                return PromptUser();
            string[] answer = Ask(storeName, ("Old password", true, null), ("New password", true, null));
            if (answer == null)
                return CredChangeStatus.Cancelled;
            // The old password must be in credentials before ProxyRequest runs, because
            // WithCredentials fills the request's Credentials slot from them.
            credentials = new NetworkCredential(credentials.UserName, answer[0], credentials.Domain);
            try
            {
                ProxyRequest(CallType.Enumeration, new Request(changePasswordUrl.ToString())
                {
                    StringContent = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<NFuseProtocol version=\"4.1\"><RequestChangePassword><Credentials/>"
                        + "<NewPassword>" + SecurityElement.Escape(answer[1]) + "</NewPassword></RequestChangePassword></NFuseProtocol>"
                });
            }
            catch (WebException)
            {
                // When the change fails, the credentials keep the old password just typed, and the
                // new one is dropped.
                return CredChangeStatus.Cancelled;
            }
            // The new password replaces the old one only after the request succeeds.
            credentials = new NetworkCredential(credentials.UserName, answer[1], credentials.Domain);
            return CredChangeStatus.CredsSupplied;
        }

        /// <summary>
        /// A dialog with one box per field; null when cancelled.
        /// </summary>
        static string[] Ask(string title, params (string label, bool secret, string value)[] fields)
        {
            // Builds a WPF window in code, so it has to run on an STA thread, as WPF requires.
            var panel = new StackPanel { Margin = new Thickness(12) };
            var window = new Window { Title = title, Content = panel, SizeToContent = SizeToContent.WidthAndHeight, Topmost = true, ResizeMode = ResizeMode.NoResize };
            var boxes = new Func<string>[fields.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                panel.Children.Add(new Label { Content = fields[i].label });
                if (fields[i].secret)
                {
                    var box = new PasswordBox { Width = 240 };
                    panel.Children.Add(box);
                    // Each closure reads its box when called, and Array.ConvertAll calls them only
                    // after the dialog closes with OK; a secret field's given value is ignored.
                    boxes[i] = () => box.Password;
                }
                else
                {
                    var box = new TextBox { Width = 240, Text = fields[i].value ?? "" };
                    panel.Children.Add(box);
                    boxes[i] = () => box.Text;
                }
            }
            var ok = new Button { Content = "OK", IsDefault = true, Margin = new Thickness(0, 12, 0, 0) };
            // Setting DialogResult closes the dialog with true. The Cancel button, or Esc through
            // IsCancel, closes it with false, and Ask then returns null.
            ok.Click += (s, e) => window.DialogResult = true;
            panel.Children.Add(ok);
            panel.Children.Add(new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(0, 4, 0, 0) });
            return window.ShowDialog() == true ? Array.ConvertAll(boxes, read => read()) : null;
        }

        public void Dispose()
        {
            // Drops both the credentials and the user name.
            ScrubCredentials(false, false);
        }
    }
}
