namespace cyvaRa.Admin.Site
{
    /// <summary>
    /// Plain data record with public fields and no behaviour of its own.
    /// </summary>
    public class BuildPages_Temp
    {
        public long ID;
        public string PageName;
        public string Summary;
        public string SavePath;
        public string ExtensionName;
    }
}
