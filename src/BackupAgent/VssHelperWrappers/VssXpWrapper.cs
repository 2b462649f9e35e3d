/*
 * Adapts the XP VSSHelper to IVssWrapper: it creates one VSSHelper in its constructor and forwards
 * every call to it unchanged, passing ref arguments straight through and returning its result.
 */
using BackupAgent.VSSXP;

namespace BackupAgent.VssHelperWrappers
{
    public class VssXpWrapper : IVssWrapper
    {
        /// <summary>
        /// The single instance all members act on, so state such as the volume cursor moved by
        /// Reset and NextVolume lives here.
        /// </summary>
        private VSSHelper helper;
        public VssXpWrapper()
        {
            helper = new VSSHelper();
        }

        #region IVssWrapper Members

        public uint AddVolume(string volume)
        {
            return helper.AddVolume(volume);
        }

        public int CreateVSSCopy(string volume, ref int index, ref string vssVolume)
        {
            return helper.CreateVSSCopy(volume, ref index, ref vssVolume);
        }

        public uint CreateVssVolume()
        {
            return helper.CreateVssVolume();
        }

        public bool GetCurrentVolume(ref string orginalVolume, ref string vssVolume)
        {
            return helper.GetCurrentVolume(ref orginalVolume, ref vssVolume);
        }

        public bool NextVolume()
        {
            return helper.NextVolume();
        }

        public int ReleaseVSSCopy(int index)
        {
            return helper.ReleaseVSSCopy(index);
        }

        public uint ReleaseVssVolume(bool success)
        {
            return helper.ReleaseVssVolume(success);
        }

        public void Reset()
        {
            helper.Reset();
        }

        #endregion
    }
}
