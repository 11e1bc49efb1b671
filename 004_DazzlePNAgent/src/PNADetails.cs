/*
 * Bit flags selecting which details to include, from icon sizes and raw icons to basic details,
 * file types and offline mode, combinable with bitwise OR.
 */
using System;

namespace Dazzle.PNAgent
{
    [Flags()]
    internal enum PNADetails : uint
    {
        None            = 0x00000000,

        // Icon settings.
        Icon16          = 0x00000002,
        Icon32          = 0x00000004,
        Icon48          = 0x00000008,
        Icon256         = 0x00000010,
        /// <summary>
        /// LegacyIcon holds the lowest bit, and AllIcons leaves it out.
        /// </summary>
        LegacyIcon      = 0x00000001,
        BasicDetails    = 0x00000020,
        FileTypes       = 0x00000040,
        RawIcon16       = 0x00000080,
        RawIcon32       = 0x00000100,
        RawIcon48       = 0x00000200,

        // RADE Settings.
        RadeOfflineMode = 0x00000400,

        // Overall Settings.
        AllIcons        = Icon16 | Icon32 | Icon48 | Icon256,
        AllRawIcons     = RawIcon16 | RawIcon32 | RawIcon48,

        /// <summary>
        /// Covers every single bit from 0x1 to 0x400, so its value is 0x7FF.
        /// </summary>
        All             = BasicDetails | AllIcons | LegacyIcon | AllRawIcons | FileTypes | RadeOfflineMode,

    }
}
