namespace Dazzle
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Strongly-typed access to CommonResource.resx. The credentials prompt also looks up
    /// "LoginFailed" + a CredentialsFailure name through ResourceManager.
    /// </summary>
    public class CommonResource
    {
        static ResourceManager resourceMan;

        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("Dazzle.CommonResource", typeof(CommonResource).Assembly);
                return resourceMan;
            }
        }

        public static CultureInfo Culture { get; set; }

        /// <summary>The caption of the client's message boxes.</summary>
        public static string Caption => ResourceManager.GetString("Caption", Culture);

        /// <summary>A store ({0}, id {1}, at {2}) allows no logon method.</summary>
        public static string LogMsgNoAuthMethod => ResourceManager.GetString("LogMsgNoAuthMethod", Culture);

        /// <summary>The password expired and can be changed now.</summary>
        public static string PasswordExpiredChangePassword => ResourceManager.GetString("PasswordExpiredChangePassword", Culture);

        /// <summary>The password expired and the store does not allow changing it.</summary>
        public static string PasswordExpiredChangePasswordNotAllowed => ResourceManager.GetString("PasswordExpiredChangePasswordNotAllowed", Culture);

        /// <summary>The logon failed, for no reason known more closely.</summary>
        public static string LoginFailure => ResourceManager.GetString("LoginFailure", Culture);
    }
}
