namespace Dazzle.Model {
    /// <summary>
    /// How to prompt about an online account, if at all.
    /// </summary>
    public enum ObrotroOnlinePromptMode {
        FreeTrial, Corporate, NoPrompt
    }

    /// <summary>
    /// The result of asking the user for credentials.
    /// </summary>
    public enum CredChangeStatus {
        Cancelled,
        CredsSupplied,
        NoSupportedAuthMethod // aka not logged on ObrotroOnline
    }

    public enum CredUIMode {
        /// <summary>
        /// Will not open a CredUI dialog for initial/re-authentication.
        /// </summary>
        Disallow,
        /// <summary>
        /// Will only open a CredUI dialog if the AppPicker/LaunchPad is already open.
        /// </summary>
        OnlyIfAppPickerIsOpen,
        /// <summary>
        /// Will open CredUI dialog for initial/re-authentication.
        /// </summary>
        Allow
    }

    /// <summary>
    /// Cancelled comes before None, so a defaulted value means Cancelled, not None.
    /// </summary>
    public enum CredentialsFailure {
        Cancelled,
        None,
        BadCredentials,
        PasswordExpired,
        AccountExpired,
        AccountLockedOut,
        AccountDisabled,
        OutsideLogonHours,
        AuthenticatorError
    }
} // end namespace
