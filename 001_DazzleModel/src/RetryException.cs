using System;

namespace Dazzle.Model
{
    /// <summary>
    /// Carries when to retry and a key to send back with the retry. Message is built from both
    /// fields, not from the base message.
    /// </summary>
    public class RetryException : Exception
    {
        public TimeSpan retrySpan;
        public string retryKey;

        public override string Message { get => $"RetryException retrySpan={retrySpan}, retryKey={retryKey}"; }
    }
}
