namespace ElveTec.DBManager
{
    /// <summary>
    /// Mirrors the private constants in AbstractDBManager, which uses its own copies and the
    /// literal "ActiveDB" key.
    /// </summary>
    class DBConstants
    {
        #region internal constants

        /// <summary>
        /// Stores MS Sql Server database type text. 
        /// </summary>
        internal const string DB_TYPE_MSSQL = "SQL";
        /// <summary>
        /// Stores ORACLE database type text. 
        /// </summary>
        internal const string DB_TYPE_ORACLE = "ORACLE";

        /// <summary>
        /// Constant Key Value for ActiveDB
        /// </summary>
        internal const string ACTIVE_DB = "ActiveDB";
        #endregion

    }
}
