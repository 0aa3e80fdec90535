namespace DataBaseConfig
{
    /// <summary>
    /// Eine Zeile der Zugriffsgruppen-Tabelle: eine Personenklasse und die ihr zugeordnete Zugriffsgruppe.
    /// </summary>
    public class AccessGroup
    {
        /// <summary>
        /// Die Zugriffsgruppe ist ausgewählt.
        /// </summary>
        public bool IsSelected { get; set; }

        /// <summary>
        /// ID der Personenklasse aus acedb.
        /// </summary>
        public string PersClassID { get; set; }

        /// <summary>
        /// Anzeigename der Personenklasse.
        /// </summary>
        public string PersclassName { get; set; }

        /// <summary>
        /// Name der Zugriffsgruppe, wie er in der Tabelle bearbeitet wird.
        /// </summary>
        public string AccessgroupName { get; set; }

        /// <summary>
        /// Name der Zugriffsgruppe, wie er in der Datenbank gespeichert ist.
        /// </summary>
        public string oldAccessgroupName { get; set; }
    }
}
