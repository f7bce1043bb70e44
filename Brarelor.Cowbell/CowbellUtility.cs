namespace Brarelor.Cowbell
{
    /// <summary>
    /// Contains an instance of information and accessor methods to mostly common
    /// methods used in plugins.
    /// </summary>
    public class CowbellUtility
    {
        /// <summary>
        /// Instance of CowbellInfo based upon current runtime.
        /// </summary>
        public CowbellInfo Info;

        /// <summary>
        /// Instance of UserManager
        /// </summary>
        public CowbellUserManager UserManager;

        /// <summary>
        /// Instance of storage manager.
        /// </summary>
        public CowbellStorageManager StorageManager;

        /// <summary>
        /// Instance of Configuration manager.
        /// </summary>
        public CowbellConfigManager ConfigManager;

        /// <summary>
        /// Nothing here checks the four arguments, so a null stays null until a plugin uses it.
        /// </summary>
        public CowbellUtility(CowbellInfo i, CowbellUserManager um, CowbellStorageManager sm, CowbellConfigManager cm)
        {
            this.Info = i;
            this.UserManager = um;
            this.StorageManager = sm;
            this.ConfigManager = cm;
        }

        /// <summary>
        /// Info stays null with this constructor. Only the four-argument form supplies it.
        /// </summary>
        public CowbellUtility(CowbellUserManager um, CowbellStorageManager sm, CowbellConfigManager cm)
        {
            this.UserManager = um;
            this.StorageManager = sm;
            this.ConfigManager = cm;
        }

        /// <summary>
        /// Info and UserManager both stay null with this constructor, so plugins must check them
        /// before use.
        /// </summary>
        public CowbellUtility(CowbellStorageManager sm, CowbellConfigManager cm)
        {
            this.UserManager = null;
            this.StorageManager = sm;
            this.ConfigManager = cm;
        }
    }
}
