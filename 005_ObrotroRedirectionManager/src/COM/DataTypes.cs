/*
 * Declares the value types passed across the COM boundary: enums for display mode, flash feature
 * state and IME page state, and structs that carry display and flash settings. FlashSettingsData
 * marshals its two strings as BSTRs and its flag as a four-byte Win32 BOOL, so native callers must
 * use that layout.
 */
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [GuidAttribute("CFA1BA68-D227-4D9D-9595-5E5EF533D8F0")]
    public enum DisplayMode : int
    {
        Unknown = 0,
        ScaleToFit = 1,
        ActualSize = 2,
        ChangingResolution = 3,
        /// <summary>
        /// MAX is one past ChangingResolution, so the defined modes are the values below it.
        /// </summary>
        MAX = 4,
    }

    [ComVisible(true)]
    [GuidAttribute("DAE7D2C5-2E95-4806-B1EB-1CF4B8BAE483")]
    public struct DisplaySettingsData
    {
        public DisplayMode displayMode;
    }

    [ComVisible(true)]
    [GuidAttribute("82b81996-3bd1-4745-b91f-b94bd586251c")]
    public enum FlashFeatureState : int
    {
        On = 0,
        Off = 1,
        Prompt = 2,
    }

    [ComVisible(true)]
    [GuidAttribute("cd60f3e6-2b98-4e0a-8009-d54cc7f987e4")]
    public struct FlashSettingsData
    {
        public FlashFeatureState FeatureState;
        [MarshalAs(UnmanagedType.BStr)]
        public string DownloadURL;
        [MarshalAs(UnmanagedType.BStr)]
        public string LearnMoreURL;
        [MarshalAs(UnmanagedType.Bool)]
        public bool FeatureStateReadOnly;
    }

    [ComVisible(true)]
    [GuidAttribute("8A3676AC-75DF-463A-9FAA-3493BD709B3A")]
    public enum IMEPageShownMode : int
    {
        Yes = 0,
        No = 1,
    }
}
