namespace Utilities.Device
{
    using System;

    /// <summary>
    /// Class LiberatusBoardInformation to norrmalize the access to the native methods
    /// </summary>
    public class LiberatusBoardInformation
    {
        private NativeMethods.LBoard_Info boardInfo;

        /// <summary>
        /// Initializes a new instance of the <see cref="LiberatusBoardInformation" /> class.
        /// </summary>
        public LiberatusBoardInformation()
        {
            // Always queries board index 0, and only once. Later property reads return this
            // snapshot.
            IntPtr boardHandler = NativeMethods.Liberatus_GetDevice(0);
            // Create sets the struct up before the native call fills it by reference.
            this.boardInfo = NativeMethods.LBoard_Info.Create();
            NativeMethods.LBoard_GetBoardInformation(boardHandler, ref this.boardInfo);
        }

        /// <summary>
        /// Gets the decode budget by board information.
        /// </summary>
        /// <value>
        /// The decode budget.
        /// </value>
        public int DecodeBudget
        {
            get
            {
                // This cast from the native unsigned limit is unchecked, so a value above
                // int.MaxValue would come out negative. EncodeBudget behaves the same way.
                return (int)this.boardInfo.uiDecoderLimit;
            }
        }

        /// <summary>
        /// Gets the encode budget by board information.
        /// </summary>
        /// <value>
        /// The encode budget.
        /// </value>
        public int EncodeBudget
        {
            get
            {
                return (int)this.boardInfo.uiEncoderLimit;
            }
        }

        /// <summary>
        /// Convert to valid string
        /// </summary>
        /// <returns>Converted value</returns>
        public override string ToString()
        {
            return this.boardInfo.ToString();
        }
    }
}
