namespace CyvaRex.DB
{
    /// <summary>
    /// The database types DataAccess can talk to. SYSTEM_DB/DB_TYP holds the integer value.
    /// </summary>
    public enum DBType
    {
        UnKnown = 0,
        MySQL = 1,
        SQLServer = 2,
        SQLLite = 3
    }
}
