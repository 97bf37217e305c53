namespace KVMClient
{
    /// <summary>
    /// Holds progress information for downloading each individual file and also exposes a
    /// overall progress of files downloaded out of a total of files too.
    /// </summary>
    public class DownloadFileProgressInfo
    {
        /// <summary>
        /// The fields are readonly and set only in the constructor, so each instance is a fixed
        /// snapshot that is safe to hand to progress callbacks. Nothing here checks that the
        /// percentages agree with the byte counts.
        /// </summary>
        public readonly string LocalFilePath;
        public readonly string RemoteFilePath;
        public readonly long FileTotalBytesToReceive;
        public readonly long FileBytesReceived;
        public readonly int FileProgressPercentage;
        public readonly long TotalBytesToReceive;
        public readonly long TotalBytesReceived;
        public readonly int TotalProgressPercentage;
        /// <summary>
        /// The shown code does not say whether Index is zero- or one-based, so consumers must agree
        /// on it with whatever builds these snapshots.
        /// </summary>
        public readonly int Index;
        public readonly int Count;

        /// <summary>
        /// Creates a new instance of the object with the specified parameters as described in the object
        /// fields which have the same respective names.
        /// </summary>
        /// <param name="localFilePath">Destination local file of the file download.</param>
        /// <param name="remoteFilePath">Source remote file of the file download.</param>
        /// <param name="fileTotalBytesToReceive">Total size, in bytes, for this file download.</param>
        /// <param name="fileBytesReceived">Total bytes received for this file download.</param>
        /// <param name="fileProgressPercentage">Integer value declaring the percentage of this file download that has been completed.</param>
        /// <param name="totalBytesToReceive">Total bytes to receive of all files in this application bulk download.</param>
        /// <param name="totalBytesReceived">Total bytes received out of all files downloaded in this application bulk download.</param>
        /// <param name="totalProgressPercentage">Integer value declaring the percentage of all files downloaded in this application bulk download.</param>
        /// <param name="index">Index of the file within the bulk.</param>
        /// <param name="count">Total count of files, in the bulk</param>
        public DownloadFileProgressInfo(string localFilePath, string remoteFilePath, long fileTotalBytesToReceive, long fileBytesReceived, int fileProgressPercentage, long totalBytesToReceive, long totalBytesReceived, int totalProgressPercentage, int index, int count)
        {
            LocalFilePath = localFilePath;
            RemoteFilePath = remoteFilePath;
            FileTotalBytesToReceive = fileTotalBytesToReceive;
            FileBytesReceived = fileBytesReceived;
            FileProgressPercentage = fileProgressPercentage;
            TotalBytesToReceive = totalBytesToReceive;
            TotalBytesReceived = totalBytesReceived;
            TotalProgressPercentage = totalProgressPercentage;
            Index = index;
            Count = count;
        }
    }
}
