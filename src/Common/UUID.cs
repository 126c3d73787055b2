using System;

namespace BrilaLix.hyperDroid.Common
{
    public static class UUID
    {
        /// <summary>
        /// Takes the GUID backed up by an earlier install or uninstall (isNew false), else makes a
        /// new one (isNew true), and backs it up.
        /// </summary>
        public static bool GetGuidAndMakeBackup(out Guid guid, out bool isNew)
        {
            guid = Guid.Empty;
            isNew = false;
            try
            {
                isNew = !Guid.TryParse(Utils.ReadBackup("USER_GUID"), out guid);
                if (isNew)
                {
                    guid = Guid.NewGuid();
                }
                Logger.Info("Using {0} guid {1}", isNew ? "new" : "backed up", guid);
                Utils.BackUpGuid(guid.ToString());
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot get the guid, Err: {0}", ex.ToString());
                return false;
            }
        }
    }
}
