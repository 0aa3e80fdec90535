namespace DataBaseConfig
{
    /// <summary>
    /// Klasse, die Konstanten beinhaltet
    /// </summary>
    internal static class GalvenixConstants
    {
        /// <summary>
        /// Table Access Group
        /// </summary>
        public const string tableAccessGroups = "MMBB1_AccessGroup";

        /// <summary>
        /// Table Users
        /// </summary>
        public const string tableUsers = "MMBB1_Users";

        /// <summary>
        /// Table MMBB1_User_Xref_AccessGroup
        /// </summary>
        public const string tableUser_Xref_AccessGroup = "MMBB1_User_Xref_AccessGroup";

        /// <summary>
        /// Table PersClassID_Xref_AccessGroup
        /// </summary>
        public const string tablePersclassID_Xref_AccessGroup = "MMBB1_PersclassID_Xref_AccessGroup";

        /// <summary>
        /// Table User_Biometrics
        /// </summary>
        public const string tableUser_Biometrics = "MMBB1_User_Biometrics";

        /// <summary>
        /// Table Configuration
        /// </summary>
        public const string tableConfiguration = "MMBB1_Configuration";

        /// <summary>
        /// DB Parameter for Database
        /// </summary>
        public const string Database = "Database";

        /// <summary>
        /// DB Parameter for Username
        /// </summary>
        public const string Username = "Username";

        /// <summary>
        /// DB Passwort
        /// </summary>
        public const string Password = "Password";

        /// <summary>
        /// RegKey for Galvenix
        /// </summary>
        public const string GalvenixDbRegKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Obnevio\\SPS\\Default\\GALVENIX\\";

        /// <summary>
        /// RegKey for Access Engine
        /// </summary>
        public const string AceDBRegKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Security Systems\\Access Engine";

        /// <summary>
        /// Parameter for Sync with Picture Support
        /// </summary>
        public const string PictureSupport = "PS";
    }
}
