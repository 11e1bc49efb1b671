using System;
using System.Collections.Generic;
using Dazzle.DB;

namespace Dazzle.Model
{
    public static class ObrotroOnlinePromptModeParser
    {
        /// <summary>
        /// The first value that names a mode, in any case; values that name none are traced and
        /// skipped.
        /// </summary>
        public static ObrotroOnlinePromptMode? ParseFromDescriptionFieldProperty(IEnumerable<string> values, TraceCategory tracer)
        {
            foreach (string value in values)
            {
                ObrotroOnlinePromptMode mode;
                if (Enum.TryParse(value, true, out mode) && Enum.IsDefined(typeof(ObrotroOnlinePromptMode), mode))
                    return mode;
                tracer.Trace(TraceKind.Warning, "Ignoring unknown ObrotroOnlinePromptMode '{0}'", value);
            }
            return null;
        }
    }
}
