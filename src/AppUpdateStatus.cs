namespace ValdeNix.ZenmeLioWoWAddonManagerUpdater.Console
{
    internal class AppUpdateStatus
    {
        /// <summary>
        /// Stages of an update
        /// </summary>
        public enum EUpdateStatus
        {
            Downloading,
            Deleting,
            Extracting,
            Finished,
            Error
        }

        /// <summary>
        /// Stage the update is in
        /// </summary>
        public EUpdateStatus Status { get; set; }

        /// <summary>
        /// Progress of the stage, from 0 to 100
        /// </summary>
        public double Percentage { get; set; }

        /// <summary>
        /// Message of the failure when the status is `Error`
        /// </summary>
        public string Error { get; set; }
    }
}
