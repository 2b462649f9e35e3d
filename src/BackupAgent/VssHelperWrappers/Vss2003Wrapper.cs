namespace BackupAgent.VssHelperWrappers
{
    /// <summary>
    /// The helper for Windows 2003 and later. VSSHelper serves these versions too, so every
    /// IVssWrapper call passes through to it as in VssXpWrapper.
    /// </summary>
    public class Vss2003Wrapper : VssXpWrapper
    {
    }
}
