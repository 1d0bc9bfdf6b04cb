namespace BleLib
{    /// <summary>
     /// Class that holds a scanned data
     /// </summary>
    public class ScanDataDto
    {
        /// <summary>
        /// Gets or sets data type
        /// </summary>
        public int DataType { get; set; }

        /// <summary>
        /// Gets or sets symbology id (which identifies the barcode type.)
        /// </summary>
        public int DataId { get; set; }

        /// <summary>
        /// Gets or sets symbology name
        /// </summary>
        public string DataName { get; set; }

        /// <summary>
        /// Gets or sets data bytes to be used by the application for the decoded data
        /// </summary>
        public byte[] DataPayload { get; set; }

        /// <summary>
        /// Gets or sets the tag ID paramater.
        /// </summary>
        public byte[] DataTagIdPayload { get; set; }
    }
}
