namespace BrilaLix.hyperDroid.Common
{
    public static class User
    {
        /// <summary>
        /// The installed USER_GUID, "" when the product is not installed.
        /// </summary>
        public static string GUID
        {
            get { return Strings.ReadValue(Strings.RegBasePath, "USER_GUID", ""); }
        }
    }
}
