namespace Dazzle.Model
{
    public static class ProgressErrorTypeExtensions
    {
        /// <summary>
        /// Returns true if this error is one of the errors.  returns false if this error represents "no error"
        /// </summary>        
        public static bool IsError(this ProgressErrorType type)
        {
            // Every value except None counts as an error.
            return type != ProgressErrorType.None;
        }
    }
}
