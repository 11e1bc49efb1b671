using System.Xml;


namespace Dazzle.Model
{
    /// <summary>
    /// This empty object is useful as a default so callers never have to check for "null".
    /// Note that all calls to this Instance doesn't have any side effects.  Multiple client instance
    /// components can share this one instance.
    /// </summary>
    public class NullProgressInfo : ObservableBase, IProgressInfo 
    {
        /// <summary>
        /// Private constructor and static instance: Singleton is the only instance there is.
        /// </summary>
        static readonly IProgressInfo Instance = new NullProgressInfo();


        NullProgressInfo()
        {
            
        }

        #region IProgressInfo Members


        public static IProgressInfo Singleton { get { return Instance; } }
        public JobType Job { get { return JobType.None; } }
        public double Percentage { get { return 0; } }
        public bool InProgress { get { return false; } }
        public ProgressErrorType ErrorType { get { return ProgressErrorType.None; } }
        public void CancelAllErrors()
        {
        }
        public void CancelAllErrorsStatusOnly()
        {
        }

        public void Retry()
        {
        }

        public void Cancel()
        {
        }

        #endregion

        public override void DbDumpChild(XmlElement parent, string options)
        {
            XmlElement node = Utils.AppendChild(parent, "NullProgressInfo");
            base.DbDumpSelf(node, options);
        }
    }
}
