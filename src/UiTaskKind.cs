/*
 * Lists UI task kinds with fixed values; Unknown is 0, the enum's default.
 */
namespace IxriVan
{
    public enum UiTaskKind
    {
        Unknown = 0,
        SignAndSave = 1,
        LogMessage = 2,
    }
}
