namespace DataAcquisitionLibrary
{
    public partial class AcquisitionDevice
    {
        public static bool IsDemoMode { get; set; }
    }
}
