namespace IxteRia.UI
{
    /// <summary>
    /// The three languages whose source the add-in keeps in a workbook. Declared in this namespace
    /// so that inside ComAddIn it shadows the editor's own Model.Language.
    /// </summary>
    public enum Language
    {
        VB,
        CS,
        FS
    }
}
