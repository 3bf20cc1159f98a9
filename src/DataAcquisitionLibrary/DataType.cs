namespace DataAcquisitionLibrary
{
    /// <summary>
    /// The two streams an AcquisitionDevice delivers.
    /// </summary>
    public enum DataType
    {
        Excitation,
        Response
    }
}
