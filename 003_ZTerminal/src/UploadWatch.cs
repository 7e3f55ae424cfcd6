namespace ZTerminal
{
    /// <summary>
    /// Notices an upload that ends abruptly: a transmission that was running without the line listening
    /// is no longer in that state.
    /// </summary>
    public sealed class UploadWatch
    {
        /// <summary>
        /// One watch step: true once, when a transmission that was running without listening is no longer in
        /// that state - the moment to report an abrupt end.
        /// </summary>
        public bool Step(bool isUploading, bool isLineListening)
        {
            bool abrupt = isUploading && !isLineListening;
            // Example: steps (true, false), (true, false), (false, false) return false, false,
            // true. The true comes once, on the step that leaves the state.
            bool reportNow = uploading && !abrupt;
            uploading = abrupt;
            return reportNow;
        }

        public bool Uploading
        {
            get { return uploading; }
        }

        private bool uploading;
    }
}
