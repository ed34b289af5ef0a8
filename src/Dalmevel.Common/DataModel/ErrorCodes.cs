namespace Dalmevel.DataModel.Constants
{
    /// <summary>
    /// Builds the product's error codes.
    /// </summary>
    public static class ErrorCodes
    {
        /// <summary>
        /// Packs the four parts of an error code, one byte each and in order, into one int.
        /// </summary>
        public static int Generate(int first, int second, int third, int fourth)
        {
            return ((first & 0xFF) << 24) | ((second & 0xFF) << 16) | ((third & 0xFF) << 8) | (fourth & 0xFF);
        }
    }
}
